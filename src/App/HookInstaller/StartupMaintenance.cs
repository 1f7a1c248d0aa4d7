using DcsWebDatalink;

namespace App.HookInstaller;

/// <summary>Velopack's before-uninstall step: takes everything this program put on the machine back out.</summary>
public static class StartupMaintenance
{
    /// <summary>Never throws, so the uninstall goes on whatever fails.</summary>
    public static void RemoveAll()
    {
        try { HookInstaller2.UninstallFromAllFolders(); } catch { }
        try
        {
            var settings = AppSettings.Load();
            if (GamePaths.IsDcsInstallRoot(settings.DcsGameFolder))
                Validator.Validate(settings.DcsGameFolder);
        }
        catch { }
        try { VrSupport.EnsureDeployedAndVerify(false); } catch { }
        try { File.Delete(HookInstaller2.InstalledMarkerPath); } catch { }
    }
}
