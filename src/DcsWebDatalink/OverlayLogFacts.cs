using System;

namespace DcsWebDatalink;

/// <summary>
/// Facts pulled out of the running injected overlay instance's diagnostic log,
/// for one-shot attach to a bug report.
/// </summary>
/// <param name="Found">whether the running process had a readable overlay log at all.</param>
/// <param name="LastWriteUtc">that log's last-modified time.</param>
/// <param name="AppVersion">the overlay's own build version, from its log header.</param>
/// <param name="MmfOpened">whether it ever successfully opened the shared memory mapping.</param>
/// <param name="MmfMode">"read+write" or "read-only".</param>
/// <param name="Tail">the last handful of log lines.</param>
/// <param name="Injectors">injector state lines seen in the log.</param>
/// <param name="Crash">any explicit crash/fatal wording.</param>
public sealed record OverlayLogFacts(
    bool Found,
    DateTime? LastWriteUtc,
    string? AppVersion,
    bool MmfOpened,
    string? MmfMode,
    string Tail,
    string Injectors,
    string Crash)
{
    /// <summary>The log's own PID.</summary>
    public int? Pid { get; init; }

    /// <summary>Empty facts — the value to use when nothing could be read at all.</summary>
    public static readonly OverlayLogFacts NotFound = new(false, null, null, false, null, "", "", "");
}
