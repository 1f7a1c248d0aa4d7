/*
 * Runs the program as a tray icon. The constructor starts the telemetry connection and the donor
 * map server, and ExitThreadCore disposes both when Exit is chosen. The classifier built from the
 * settings is the same instance handed to the connection, the donor map and the HMD VR form.
 * Choosing a game folder saves it and then runs the overlay deploy check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DcsControls;
using DcsWebDatalink;

namespace App.HookInstaller;

/// <summary>The tray icon and its menu; owns the telemetry connection and the donor map while the program runs.</summary>
public sealed class TrayContext : ApplicationContext
{
    private readonly AppSettings settings;
    private readonly ContactClassifier classifier;
    private readonly DcsConnection connection;
    private readonly DonorMapServer? donorMap;
    private readonly NotifyIcon trayIcon;

    public TrayContext(AppSettings appSettings, bool vrDeployed, string? noticeVersion)
    {
        settings = appSettings;
        // Starts with the HMD VR values stored in the settings.
        classifier = new ContactClassifier
        {
            HmdVrSize = settings.HmdVrSize,
            HmdVrTextSize = settings.HmdVrTextSize,
            HmdVrLineStrength = settings.HmdVrLineStrength,
            HmdVrEye = settings.HmdVrEye,
        };
        connection = new DcsConnection(classifier);
        connection.Start();
        // donorMap is nullable, which is why it is disposed with ?. on exit.
        donorMap = DonorMapServer.Start2(classifier, DonorMapServer.IsMapEnabled(settings, false));

        var menu = new ContextMenuStrip();
        menu.Items.Add("Controls…", null, (_, _) => { using var form = new ControlsForm(settings); form.ShowDialog(); });
        // Stays disabled when the caller reports that VR was not deployed.
        menu.Items.Add(new ToolStripMenuItem("HMD VR…", null, (_, _) => { using var form = new HmdVrSettingsForm(settings, classifier); form.ShowDialog(); }) { Enabled = vrDeployed });
        menu.Items.Add("DCS game folder…", null, (_, _) => ChooseGameFolder());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitThread());

        trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Modern F-15E", ContextMenuStrip = menu, Visible = true };
        // The balloon shows only when a version was passed in, for 5000 ms.
        if (noticeVersion != null)
            trayIcon.ShowBalloonTip(5000, "Modern F-15E", $"Modern F-15E updated to v{noticeVersion}.", ToolTipIcon.Info);
    }

    private void ChooseGameFolder()
    {
        var candidates = new List<string>();
        // With no folder configured the dialog gets an empty candidate list.
        if (!string.IsNullOrEmpty(settings.DcsGameFolder)) candidates.Add(settings.DcsGameFolder);
        using var dialog = new DcsFolderDialog(candidates, isUpdate: false);
        if (dialog.ShowDialog() != DialogResult.OK) return;
        settings.DcsGameFolder = dialog.SelectedFolder;
        settings.Save();
        // This can prompt for the folder again and start the elevated helper; its result is not
        // used here.
        GameInstaller.CheckAndDeploy(settings);
    }

    protected override void ExitThreadCore()
    {
        // Hidden first, so the icon leaves the notification area before being disposed.
        trayIcon.Visible = false;
        trayIcon.Dispose();
        donorMap?.Dispose();
        connection.Dispose();
        // The base call ends the message loop, which closes the program.
        base.ExitThreadCore();
    }
}
