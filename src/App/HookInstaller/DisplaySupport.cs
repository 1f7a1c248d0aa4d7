/*
 * Deploys, checks and removes the embedded display library under bin, using dxgi.dll or d3d11.dll
 * as its file name. Deploy first looks for a proxy name that already holds the embedded bytes,
 * then for a name with no file, and writes to that free name. Verify runs Deploy and turns only a
 * Blocked or Failed result into an error message. Revert deletes each proxy file only when it
 * matches the embedded resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DcsWebDatalink;

namespace App.HookInstaller;

/// <summary>
/// The display runtime (embedded display.dll), loaded by DCS as a dxgi.dll or d3d11.dll proxy in bin.
/// A file under either name that is not ours is never replaced.
/// </summary>
public static class DisplaySupport
{
    private const string DisplayResource = "DcsWebDatalink.Resources.display.dll";
    /// <summary>
    /// The order sets the preference: dxgi.dll is taken before d3d11.dll when both are free.
    /// </summary>
    private static readonly string[] ProxyNames = { "dxgi.dll", "d3d11.dll" };

    public enum DisplaySupportStatus { NotShipped, Current, Deployed, Blocked, Failed }

    public readonly record struct DisplaySupportResult(DisplaySupportStatus Kind, string Detail);

    public static DisplaySupportResult Deploy(string gameFolder)
    {
        var bytes = OverlayInstaller.ReadEmbedded(DisplayResource);
        // With no embedded library the result is NotShipped, which Verify reports as no error.
        if (bytes == null) return new(DisplaySupportStatus.NotShipped, "");
        var paths = ProxyNames.Select(n => Path.Combine(gameFolder, "bin", n)).ToList();
        // Our own copy is searched for before a free name, so a build already at d3d11.dll is not
        // written a second time to a free dxgi.dll.
        if (paths.FirstOrDefault(p => OverlayInstaller.SameAsEmbedded(p, DisplayResource)) is { } current)
            return new(DisplaySupportStatus.Current, current);
        // Both names being taken by files that are not ours gives Blocked, with both paths in
        // Detail.
        if (paths.FirstOrDefault(p => !File.Exists(p)) is not { } free)
            return new(DisplaySupportStatus.Blocked, string.Join("\n", paths));
        try
        {
            File.WriteAllBytes(free, bytes);
            return new(DisplaySupportStatus.Deployed, free);
        }
        catch (Exception ex) { return new(DisplaySupportStatus.Failed, ex.Message); }
    }

    public static List<string> Verify(string gameFolder)
    {
        // Verifying deploys, so it can write a file; Current, Deployed and NotShipped all give an
        // empty list.
        var result = Deploy(gameFolder);
        return result.Kind switch
        {
            DisplaySupportStatus.Blocked => new List<string> { "Display support blocked by foreign files:\n" + result.Detail },
            DisplaySupportStatus.Failed => new List<string> { "Display support could not be written: " + result.Detail },
            _ => new List<string>(),
        };
    }

    /// <summary>Deletes dxgi.dll or d3d11.dll only when the file is ours.</summary>
    public static List<string> Revert(string gameFolder)
    {
        var errors = new List<string>();
        foreach (var path in ProxyNames.Select(n => Path.Combine(gameFolder, "bin", n)))
        {
            try
            {
                // Each path has its own try, so a failure on dxgi.dll is recorded and d3d11.dll is
                // still checked.
                if (OverlayInstaller.SameAsEmbedded(path, DisplayResource)) File.Delete(path);
            }
            catch (Exception ex) { errors.Add($"{path}: {ex.Message}"); }
        }
        return errors;
    }
}
