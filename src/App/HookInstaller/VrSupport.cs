using System;
using System.Collections.Generic;
using System.IO;
using DcsWebDatalink;

namespace App.HookInstaller;

/// <summary>The VR layer: the embedded vr.dll, kept in %APPDATA%\DcsWebDatalink\vr\ while VR support is on.</summary>
public static class VrSupport
{
    private const string VrResource = "DcsWebDatalink.Resources.vr.dll";

    private static readonly string VrDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DcsWebDatalink", "vr");

    /// <summary>Enabled: puts vr.dll in place when missing or changed. Disabled: removes it.</summary>
    public static List<string> EnsureDeployedAndVerify(bool enabled)
    {
        var errors = new List<string>();
        var target = Path.Combine(VrDir, "vr.dll");
        try
        {
            if (!enabled)
            {
                if (File.Exists(target)) File.Delete(target);
            }
            else if (OverlayInstaller.ReadEmbedded(VrResource) is { } bytes && !OverlayInstaller.SameAsEmbedded(target, VrResource))
            {
                Directory.CreateDirectory(VrDir);
                File.WriteAllBytes(target, bytes);
            }
        }
        catch (Exception ex) { errors.Add($"{target}: {ex.Message}"); }
        return errors;
    }
}
