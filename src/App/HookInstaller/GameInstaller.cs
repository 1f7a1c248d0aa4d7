using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using DcsWebDatalink;

namespace App.HookInstaller;

/// <summary>Keeps the cockpit overlay in the configured DCS game folder in step with this build.</summary>
public static class GameInstaller
{
    /// <summary>
    /// True when the overlay is (now) deployed. Nothing is written while DCS runs. An overlay older
    /// than this build asks for the folder first; Skip deploys nothing.
    /// </summary>
    public static bool CheckAndDeploy(AppSettings settings)
    {
        var status = DeployStatus.Check(settings);
        if (!status.AnyStale) return true;
        if (status.DcsRunning) return false;

        string folder = settings.DcsGameFolder;
        if (status.Overlay == ArtifactState.Stale)
        {
            using var dialog = new DcsFolderDialog(new List<string> { folder }, isUpdate: true);
            if (dialog.ShowDialog() != DialogResult.OK) return false;
            folder = dialog.SelectedFolder;
            settings.DcsGameFolder = folder;
            settings.Save();
        }

        if (settings.SaPageEnabled) SaPageInstaller.Deploy(folder);

        // The bin folder may need admin rights, so this exe runs again elevated as the deploy helper.
        var helper = Process.Start(new ProcessStartInfo(Application.ExecutablePath, $"--deploy-overlay \"{folder}\"")
        {
            UseShellExecute = true,
            Verb = "runas",
        });
        if (helper == null) return false;
        helper.WaitForExit();
        return helper.ExitCode == 0;
    }

    /// <summary>Best effort: takes the overlay back out of a configured folder that is no install root any more.</summary>
    public static void TryUndeploy(AppSettings settings)
    {
        try
        {
            if (!string.IsNullOrEmpty(settings.DcsGameFolder) && Directory.Exists(settings.DcsGameFolder))
                Validator.Validate(settings.DcsGameFolder);
        }
        catch { }
    }
}
