namespace DcsWebDatalink;

/// <summary>The status light (gray/orange/red/green) for the launcher's tiny window.</summary>
public enum LightState { Gray, Orange, Red, Green }

/// <summary>A computed light: the lamp colour and the tooltip sentence. See docs/specs/status-light.md.</summary>
public sealed record LightResult(LightState State, string Tooltip);

/// <summary>
/// The facts read from one overlay.log, normalized. A missing log reads as `Found = false`.
/// </summary>
/// <param name="Found">The log exists.</param>
/// <param name="MmfOpened">It contains the shared-data open line (the F-15E-compatible overlay is reading the mirror).</param>
/// <param name="AppVersion">The version banner from the log, or `null`.</param>
/// <param name="Pid">The "overlay start" PID, or <c>null</c>.</param>
/// <param name="LastWriteUtc">The log's last-write time in UTC, or `null`.</param>
/// <param name="LastLineUtc">The timestamp of the log's final line, or `null`.</param>
public sealed record OverlayLogFacts(
    bool Found,
    bool MmfOpened,
    string? AppVersion,
    int? Pid,
    DateTime? LastWriteUtc,
    DateTime? LastLineUtc);

/// <summary>
/// Pure evaluation of the status light: turn the facts the app can observe into a state plus a
/// tooltip. Every input is passed in; I/O happens only in the thin <see cref="Gather"/> wrapper,
/// so the tests need no filesystem and no DCS. See docs/specs/status-light.md.
/// </summary>
public static class StatusLight
{
    /// <summary>The grace window in seconds (45). Inside it, a "not ready" reading is held orange, not red.</summary>
    public const int DefaultGraceSeconds = 45;

    /// <summary>
    /// Evaluate the headline status into a state + tooltip:
    /// not running → gray; hook not connected → orange; overlay not ready → red (after grace) /
    /// orange (inside grace); green only when loaded + mirror reading.
    /// </summary>
    public static LightResult Evaluate(
        bool dcsRunning,
        bool hookConnected,
        OverlayLogFacts overlayLog,
        string appVersion,
        DateTime? dcsStartUtc,
        DateTime nowUtc,
        int graceSeconds = DefaultGraceSeconds,
        int? dcsPid = null)
    {
        if (!dcsRunning)
        {
            return new LightResult(LightState.Gray, "DCS not running");
        }

        bool hasStart = dcsStartUtc.HasValue;
        // An unknown start time counts as inside grace, so a missing start time can never turn the
        // lamp red.
        bool inGrace = !hasStart || (nowUtc - dcsStartUtc!.Value).TotalSeconds < graceSeconds;

        // The checks run in a fixed order and the first failure wins, so hook problems mask every
        // overlay problem.
        if (!hookConnected)
        {
            return new LightResult(
                LightState.Orange,
                inGrace
                    ? "Connecting to DCS…"
                    : "Waiting for DCS mission — the SIT connects when you're flying");
        }

        if (!overlayLog.Found)
        {
            return new LightResult(
                inGrace ? LightState.Orange : LightState.Red,
                inGrace ? "Overlay starting…" : "Overlay not loaded — run Verify files");
        }

        // Overlay-log ownership [ECHO-301]: when both PIDs are known, the log's PID must match THIS
        // running DCS — otherwise it's a stale file left by a previous game. Without both PIDs, a
        // log last written before this game started is stale. A stale log is treated like no log.
        bool? pidMatches = dcsPid is int myPid && overlayLog.Pid is int logPid ? logPid == myPid : null;
        // A PID mismatch decides on its own; the last-write-time test is used only when either PID
        // is unknown.
        bool staleByPid = pidMatches == false
            || (!pidMatches.HasValue
                && hasStart
                && overlayLog.LastWriteUtc is DateTime lw
                && lw < dcsStartUtc!.Value);
        // A stale log reports exactly like a missing log, grace window included.
        if (staleByPid)
        {
            return new LightResult(
                inGrace ? LightState.Orange : LightState.Red,
                inGrace ? "Overlay starting…" : "Overlay not loaded — run Verify files");
        }

        // A version mismatch is red even inside grace, since waiting cannot fix it; a log with no
        // version banner skips this check.
        if (overlayLog.AppVersion != null && !HealthCheck.VersionMatches(overlayLog.AppVersion, appVersion))
        {
            return new LightResult(LightState.Red, "Overlay version mismatch — close DCS, run Verify files");
        }

        // Only a log judged current reaches this check, so an old log's shared-data line cannot
        // count.
        if (!overlayLog.MmfOpened)
        {
            return new LightResult(
                inGrace ? LightState.Orange : LightState.Red,
                inGrace ? "Overlay starting…" : "Overlay not reading shared data — run Verify files");
        }

        // Without a start time the log's freshness is unknowable, so it stays "starting". [ECHO-300]
        if (!hasStart)
        {
            // Every other check has passed, yet without a start time the light stays orange and is
            // never green.
            return new LightResult(LightState.Orange, "Overlay starting…");
        }

        return new LightResult(LightState.Green, "Connected — SIT ready");
    }

    /// <summary>
    /// Do the real observation: DCS-running, the hook connection, and the overlay log — all handed to
    /// the pure <see cref="Evaluate"/>. Never throws: any failure yields (Gray, "Status unavailable").
    /// </summary>
    public static LightSnapshot Gather(AppSettings settings, DcsConnection connection)
    {
        try
        {
            // All I/O sits inside the try so any exception becomes the gray fallback instead of
            // reaching the caller.
            bool dcsRunning = SaPage.IsDcsRunning();
            bool hookConnected = connection.IsDcsConnected;
            var overlayLog = HealthCheck.ReadOverlayLog(settings.DcsSavedGamesFolder);
            var tip = Evaluate(
                dcsRunning,
                hookConnected,
                overlayLog,
                HealthCheck.AppVersionString(),
                HealthCheck.DcsStartUtc(),
                DateTime.UtcNow,
                DefaultGraceSeconds,
                SaPage.DcsProcessId());
            return new LightSnapshot(tip, dcsRunning);
        }
        catch
        {
            // The fallback reports DCS as running even though the check may never have run.
            return new LightSnapshot(new LightResult(LightState.Gray, "Status unavailable"), true);
        }
    }
}

/// <summary>
/// One <see cref="StatusLight"/> evaluation result: the result plus whether DCS is running.
/// </summary>
/// <param name="Result">The headline status + tooltip.</param>
/// <param name="DcsRunning">Whether DCS is running.</param>
public sealed record LightSnapshot(LightResult Result, bool DcsRunning);
