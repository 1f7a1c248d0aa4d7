using System;
using System.Collections.Generic;
using System.IO;
using DcsWebDatalink;

namespace App.HookInstaller;

/// <summary>The DCS game (install) folder and the overlay files this program puts into it.</summary>
public static class GamePaths
{
    /// <summary>An install root holds bin\DCS.exe.</summary>
    public static bool IsDcsInstallRoot(string? folder) =>
        !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, "bin", "DCS.exe"));

    /// <summary>The overlay ships only when its payload is embedded in this build.</summary>
    public static bool IsVrModAvailable() => OverlayInstaller.HasEmbeddedOverlay;

    /// <summary>Puts bin\version.dll in place when it is missing or not this build's.</summary>
    public static List<string> Verify(string gameFolder)
    {
        var errors = new List<string>();
        var bytes = OverlayInstaller.ReadEmbedded(OverlayInstaller.OverlayResource);
        if (bytes == null) return errors;
        var target = Path.Combine(gameFolder, "bin", OverlayInstaller.OverlayFileName);
        try
        {
            if (OverlayInstaller.OverlayChanged(target))
                File.WriteAllBytes(target, bytes);
        }
        catch (Exception ex) { errors.Add($"{target}: {ex.Message}"); }
        return errors;
    }

    /// <summary>Removes the overlay config and bin\version.dll when that file is ours.</summary>
    public static List<string> RevertCfgModifications(string gameFolder)
    {
        var errors = new List<string>();
        var cfg = VrConfigPatcher.ConfigPath(gameFolder);
        var overlay = Path.Combine(gameFolder, "bin", OverlayInstaller.OverlayFileName);
        try
        {
            if (File.Exists(cfg)) File.Delete(cfg);
            if (!OverlayInstaller.OverlayChanged(overlay)) File.Delete(overlay);
        }
        catch (Exception ex) { errors.Add(ex.Message); }
        return errors;
    }
}
