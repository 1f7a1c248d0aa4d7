using System;
using System.Threading.Tasks;
using DcsWebDatalink;
using Velopack;

namespace App.HookInstaller;

/// <summary>Asks the Velopack feed named by the UpdateFeed setting (URL or folder) for a newer release.</summary>
public static class UpdateChecker
{
    private static UpdateManager? manager;

    /// <summary>An empty feed means no checks.</summary>
    public static void Initialize()
    {
        try
        {
            var feed = AppSettings.Load().UpdateFeed;
            manager = string.IsNullOrWhiteSpace(feed) ? null : new UpdateManager(feed!);
        }
        catch { manager = null; }
    }

    /// <summary>(false, null) with no feed, when not installed by Velopack, on failure or on timeout.</summary>
    public static async Task<(bool available, string? latest)> CheckAsync(int timeoutMs)
    {
        try
        {
            if (manager == null || !manager.IsInstalled) return (false, null);
            var check = manager.CheckForUpdatesAsync();
            if (await Task.WhenAny(check, Task.Delay(timeoutMs)).ConfigureAwait(false) != check)
                return (false, null);
            var info = await check.ConfigureAwait(false);
            return info == null ? (false, null) : (true, info.TargetFullRelease.Version.ToString());
        }
        catch
        {
            return (false, null);
        }
    }
}
