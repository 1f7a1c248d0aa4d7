using System;

namespace App.HookInstaller;

/// <summary>Version comparisons used to decide when the confirm banner is shown.</summary>
public static class VersionRules
{
    public const string CurrentVersion = "2026-07";

    /// <summary>True when the accepted version differs from the given version.</summary>
    public static bool IsVersionChanged(string? acceptedVersion, string currentVersion) =>
        !string.Equals(acceptedVersion?.Trim(), currentVersion, StringComparison.Ordinal);

    /// <summary>True when not suppressed, a previous run version is known and it differs from the given version.</summary>
    public static bool IsUpdatePending(bool suppressed, string? lastRunVersion, string currentVersion) =>
        !suppressed && !string.IsNullOrEmpty(lastRunVersion) && !string.Equals(lastRunVersion, currentVersion, StringComparison.Ordinal);

    /// <summary>True when no version is recorded.</summary>
    public static bool IsMissing(string? version) => string.IsNullOrEmpty(version);
}
