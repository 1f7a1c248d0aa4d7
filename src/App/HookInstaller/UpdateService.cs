using System;

namespace App.HookInstaller;

/// <summary>
/// The required-update gate's verdict. Declared here so it shadows Velopack.UpdateInfo in this namespace.
/// </summary>
public readonly record struct UpdateInfo(bool ShowUpdateDialog, string? NewVersion, string? MaxSeenVersion);

/// <summary>Decides the required-update gate from the last check and the highest version seen before.</summary>
public static class UpdateService
{
    /// <summary>The result of the last update check.</summary>
    public static bool LastCheckAvailable { get; private set; }
    public static string? LastCheckLatest { get; private set; }

    public static void Record(bool available, string? latest)
    {
        LastCheckAvailable = available;
        LastCheckLatest = latest;
    }

    /// <summary>
    /// The highest version seen is kept, so an update once seen keeps gating while the check is offline.
    /// Text that does not parse as a version is never higher than another.
    /// </summary>
    public static UpdateInfo Evaluate(string current, string? latest, bool available, string? highestSeen)
    {
        string? maxSeen = highestSeen;
        if (available && IsHigher(latest, maxSeen))
            maxSeen = latest;
        string? newVersion = IsHigher(maxSeen, current) ? maxSeen : null;
        return new UpdateInfo(newVersion != null, newVersion, maxSeen);
    }

    private static bool IsHigher(string? a, string? b) =>
        Parse(a) is { } va && (Parse(b) is not { } vb || va > vb);

    private static Version? Parse(string? text) =>
        Version.TryParse(text?.Trim().TrimStart('v', 'V').Split('-', '+')[0], out var v) ? v : null;
}
