/*
 * Runs a staged health check of the DCS integration. Gather collects settings, deploy status, the
 * DCS process, the hook connection and overlay-log facts into a HealthInputs. Grade turns those
 * into an ordered list of HealthStage results and a verdict, and RenderReport formats them as
 * plain text. Run chains Gather and Grade using the current UTC time. HealthReportDialog shows
 * that text with a copy button, and HookInstallDialog asks for a Saved Games folder, showing a
 * text box or a drop-down depending on how many candidates were found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using App.HookInstaller;

namespace DcsWebDatalink;

// Guided "Check Overlay" check, broken down into stages.  Gathers the facts (settings, deployed
// files, process list, overlay log), grades them and renders a text report.
public static class HealthCheck
{
    // Every branch ends in a concrete next-step action where one exists (Verify files /
    // open Settings / jump into the jet) and reassures where the state is normal.
    public static HealthReport Grade(HealthInputs x, DateTime nowUtc)
    {
        // Stage order matters: Finish takes the detail of the first Fail, or failing that the
        // first Warn, in list order as the verdict, so earlier stages win.
        var stages = new List<HealthStage>();

        stages.Add(new HealthStage(
            "Configured",
            x.Configured ? HealthStatus.Pass : HealthStatus.Fail,
            x.Configured
                ? "DCS folders are set."
                : "DCS folders aren't set. If you hand-edited settings.json, a single-backslash path (e.g. C:\\Users\\You\\Saved Games\\DCS) is INVALID JSON and resets your settings. Fix: close the app, delete %APPDATA%\\DcsWebDatalink\\settings.json and restart — or change every \\ to / in the path. Otherwise open Settings and set your DCS install and Saved Games folders."));
        // Without folders the later checks mean nothing, so the report holds only this Fail stage
        // and the verdict is its detail.
        if (!x.Configured) return Finish(stages, x, nowUtc);

        // Deploy is null only when DeployStatus.Check threw in Gather, so the state is unknown
        // rather than proven stale, and it is graded Warn instead of Fail.
        if (x.Deploy == null)
            stages.Add(new HealthStage("Files deployed", HealthStatus.Warn,
                "Couldn't check the deployed files — try Verify files again, or reopen Settings if it persists."));
        else if (x.Deploy.AnyStale)
            stages.Add(new HealthStage("Files deployed", HealthStatus.Fail,
                "Some DCS files are out of date or missing — run the Verify files repair."));
        else
            stages.Add(new HealthStage("Files deployed", HealthStatus.Pass, "All DCS files are up to date."));

        // With DCS closed the live checks can't run, but the Skipped stages keep the same stage
        // names in the report. The overlay is then graded from whatever log the last session left
        // on disk.
        if (!x.DcsRunning)
        {
            stages.Add(new HealthStage("DCS running", HealthStatus.Warn, "DCS isn't running."));
            stages.Add(new HealthStage("Export & hook", HealthStatus.Skipped, "Start DCS to check."));
            stages.Add(new HealthStage("F-15E detected", HealthStatus.Skipped, "Start DCS and jump into an F-15E."));
            stages.Add(GradeOverlayOffline(x.OverlayLog, x.AppVersion));
            return Finish(stages, x, nowUtc);
        }
        stages.Add(new HealthStage("DCS running", HealthStatus.Pass, "DCS is running."));

        if (x.HookConnected)
            stages.Add(new HealthStage("Export & hook", HealthStatus.Pass,
                "The mod is connected to DCS and receiving live data."));
        else
        {
            // Only the two deploy problems reported by HookInstaller.DiagnoseDeploy get repair
            // advice. None, or any other value, means the files look right and the hook simply
            // hasn't connected yet.
            string hint = x.HookDeployIssue switch
            {
                DeployIssue.FilesMissingOrOutdated =>
                    "DCS isn't loading the mod — some of its files are missing or out of date. "
                    + "Open Verify files and click Repair, then restart DCS.",
                DeployIssue.ExportEntryProblem =>
                    "DCS isn't loading the mod — the startup line in your Export.lua is missing or out of date. "
                    + "Open Verify files and click Repair, then restart DCS.",
                _ =>
                    "The mod is installed correctly — DCS just isn't in a mission yet. "
                    + "Jump into a mission and get into the F-15E, then run Verify files again. "
                    + "(Already flying the F-15E and still seeing this? Another program such as SRS or "
                    + "TacView may be using your Export.lua — see the user guide.)"
            };
            stages.Add(new HealthStage("Export & hook", HealthStatus.Warn, hint));
        }

        // A null ownship name becomes empty so Contains can't throw, and an empty name then grades
        // Warn when connected. For example, "F-15E" contains "15E" case-insensitively and passes.
        string name = x.OwnshipName ?? "";
        if (!x.HookConnected)
            stages.Add(new HealthStage("F-15E detected", HealthStatus.Skipped, "Get into the F-15E in a mission to check."));
        else if (name.Contains("15E", StringComparison.OrdinalIgnoreCase))
            stages.Add(new HealthStage("F-15E detected", HealthStatus.Pass, $"In an F-15E ({name})."));
        else
            stages.Add(new HealthStage("F-15E detected", HealthStatus.Warn,
                "Connected, but you're not in an F-15E yet — jump into the jet and re-run."));

        // The DCS start time lets the live grade reject a log left over from an earlier DCS
        // session.
        stages.Add(GradeOverlayLive(x.OverlayLog, x.AppVersion, x.DcsStartUtc));
        return Finish(stages, x, nowUtc);
    }

    /// <summary>
    /// Checks run in this order and the first one that trips returns Warn: no log, log older than
    /// the DCS process start, version mismatch, shared memory not opened. Only a log that clears
    /// all four passes, and it reports the mapping mode.
    /// </summary>
    private static HealthStage GradeOverlayLive(OverlayLogFacts log, string appVersion, DateTime? dcsStartUtc)
    {
        if (!log.Found)
            return new HealthStage("Overlay injected", HealthStatus.Warn,
                "The overlay hasn't loaded into DCS yet. If you just started DCS, give it a few seconds and "
                + "re-check. If it never loads, make sure antivirus isn't blocking version.dll in your "
                + "DCS\\bin folder, then run Verify files and click Repair.");
        // Both times must be known, otherwise this check is passed over. Example: DCS started at
        // 10:05 UTC and the log was last written at 09:50, so the overlay hasn't written anything
        // this session.
        if (dcsStartUtc is DateTime start && log.LastWriteUtc is DateTime last && last < start)
            return new HealthStage("Overlay injected", HealthStatus.Warn,
                "The overlay hasn't loaded this DCS session yet — get into a mission in the F-15E, then re-check.");
        // A log with no parsed version skips the comparison instead of warning.
        if (log.AppVersion != null && !VersionMatches(log.AppVersion, appVersion))
            return new HealthStage("Overlay injected", HealthStatus.Warn,
                $"The overlay is out of date (overlay v{log.AppVersion} vs app v{appVersion}). "
                + "Close DCS and run Verify files → Repair to update it, then restart DCS.");
        if (!log.MmfOpened)
            return new HealthStage("Overlay injected", HealthStatus.Warn,
                "The overlay is loaded but hasn't shown data yet — get into the F-15E in a mission and check the SIT page.");
        return new HealthStage("Overlay injected", HealthStatus.Pass,
            $"Overlay loaded and reading shared data ({log.MmfMode}).");
    }

    /// <summary>
    /// Offline grading can't see the current session, so a found log without a version mismatch
    /// passes. It shows "?" when no version was parsed.
    /// </summary>
    private static HealthStage GradeOverlayOffline(OverlayLogFacts log, string appVersion)
    {
        if (!log.Found)
            return new HealthStage("Overlay injected", HealthStatus.Warn,
                "No overlay log yet — the overlay writes one when DCS runs. Start DCS to check.");
        if (log.AppVersion != null && !VersionMatches(log.AppVersion, appVersion))
            return new HealthStage("Overlay injected", HealthStatus.Warn,
                $"Last overlay log is v{log.AppVersion} (app is v{appVersion}). Start DCS to confirm the current build loads.");
        return new HealthStage("Overlay injected", HealthStatus.Pass,
            $"Last DCS session loaded the overlay (v{log.AppVersion ?? "?"}). Start DCS for a live check.");
    }

    /// <summary>
    /// Only lowercase leading 'v' characters are trimmed before a case-insensitive compare, so
    /// "v1.4.2" matches "1.4.2". Both arguments must be non-null.
    /// </summary>
    internal static bool VersionMatches(string a, string b) =>
        string.Equals(a.TrimStart('v'), b.TrimStart('v'), StringComparison.OrdinalIgnoreCase);

    private static HealthReport Finish(List<HealthStage> stages, HealthInputs x, DateTime nowUtc)
    {
        // Verdict precedence: first Fail detail; else, with DCS closed, a fixed set-up message
        // even when Warn stages exist; else first Warn detail; else a Skipped reminder; else
        // healthy. A stale-files Fail therefore still wins while DCS is closed.
        var failing = stages.FirstOrDefault(s => s.Status == HealthStatus.Fail);
        string verdict = failing != null
            ? failing.Detail
            : !x.DcsRunning
                ? "You're set up — Start DCS and get into the F-15E to finish the check."
                : stages.Any(s => s.Status == HealthStatus.Warn)
                    ? stages.First(s => s.Status == HealthStatus.Warn).Detail
                    : stages.Any(s => s.Status == HealthStatus.Skipped)
                        ? "Start DCS and get into the F-15E to finish the check."
                        : "Everything looks healthy.";
        // The report text is rendered from the same stages and verdict, so the dialog and the
        // copied text match the graded result.
        return new HealthReport(stages, verdict, RenderReport(stages, verdict, x, nowUtc));
    }

    private static string RenderReport(List<HealthStage> stages, string verdict, HealthInputs x, DateTime nowUtc)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Modern F-15E — Health Check");
        sb.AppendLine($"Time (UTC): {nowUtc:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"App version: v{x.AppVersion}");
        sb.AppendLine($"DCS running: {(x.DcsRunning ? "yes" : "no")}");
        sb.AppendLine();
        sb.AppendLine("Verdict: " + verdict);
        sb.AppendLine();
        foreach (var s in stages)
            sb.AppendLine($"[{Tag(s.Status)}] {s.Name} — {s.Detail}");
        sb.AppendLine();
        // sessionMatch stays null unless both the DCS pid and the pid parsed from the overlay log
        // are known. True means the log was written by the DCS process that is running now.
        bool? sessionMatch = (x.DcsPid is int pid && x.OverlayLog.Pid is int olp) ? olp == pid : null;
        if (x.DcsRunning)
        {
            string m = sessionMatch is bool mm
                ? (mm ? $"yes (overlay pid {x.OverlayLog.Pid} = DCS pid {x.DcsPid})"
                      : $"NO — overlay did NOT load this session (log pid {x.OverlayLog.Pid?.ToString() ?? "none"} ≠ DCS pid {x.DcsPid})")
                : "unknown (pid unavailable)";
            sb.AppendLine($"Overlay loaded this session: {m}");
            // The version.dll deploy diagnosis is printed only when the match is false or unknown,
            // the cases where the overlay may not have loaded.
            if (sessionMatch != true)
                sb.AppendLine($"  version.dll in DCS bin: {x.OverlayDeployDiag}");
            sb.AppendLine();
        }
        sb.AppendLine("Overlay log:");
        sb.AppendLine($"  found: {x.OverlayLog.Found}");
        if (x.OverlayLog.Found)
        {
            sb.AppendLine($"  last write (UTC): {x.OverlayLog.LastWriteUtc:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"  parsed app version: {x.OverlayLog.AppVersion ?? "?"}");
            sb.AppendLine($"  mmf opened: {x.OverlayLog.MmfOpened} ({x.OverlayLog.MmfMode ?? "-"})");
            if (!string.IsNullOrEmpty(x.OverlayLog.Crash))
                sb.AppendLine($"  ** FAULTING MODULE: {x.OverlayLog.Crash!.Trim()}");
            // Prints "none flagged" when there is nothing, otherwise leaves the value blank and
            // appends the injector text on the following line.
            sb.AppendLine($"  injectors/overlays in DCS: {(string.IsNullOrEmpty(x.OverlayLog.Injectors) ? "none flagged" : "")}");
            if (!string.IsNullOrEmpty(x.OverlayLog.Injectors)) sb.AppendLine(x.OverlayLog.Injectors);
            sb.AppendLine("  --- tail ---");
            sb.AppendLine(x.OverlayLog.Tail);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Any status other than the three named ones, Skipped included, renders as SKIP.
    /// </summary>
    private static string Tag(HealthStatus s) => s switch
    {
        HealthStatus.Pass => "PASS",
        HealthStatus.Warn => "WARN",
        HealthStatus.Fail => "FAIL",
        _ => "SKIP",
    };

    /// <summary>
    /// The deploy, hook and folder-diagnosis probes are each wrapped so a failure leaves a default
    /// (null deploy, not connected, no ownship, DeployIssue.None) instead of ending the check. The
    /// settings argument must be non-null.
    /// </summary>
    public static HealthInputs Gather(AppSettings settings, DcsConnection connection)
    {
        // Configured needs the game folder to pass IsDcsInstallRoot plus any non-empty Saved Games
        // path. The Saved Games path itself is not checked on disk.
        bool configured = GamePaths.IsDcsInstallRoot(settings.DcsGameFolder)
                          && !string.IsNullOrEmpty(settings.DcsSavedGamesFolder);
        bool dcsRunning = SaPage.IsDcsRunning();

        DeployStatus? deploy;
        try   { deploy = DeployStatus.Check(settings); }
        catch { deploy = null; }

        bool hookConnected = false;
        string? ownship = null;
        try
        {
            // If IsDcsConnected reads fine but the snapshot throws, hookConnected keeps what was
            // read and ownship stays null.
            hookConnected = connection.IsDcsConnected;
            ownship = connection.Reader.HealthSnapshot().OwnshipName;
        }
        catch { }

        DeployIssue hookIssue = DeployIssue.None;
        try
        {
            // The first Saved Games folder found by HookInstaller is preferred over the configured
            // one. If neither yields a path, the issue stays None, which Grade treats as
            // "installed correctly".
            var folder = HookInstaller.FindDcsFolders().FirstOrDefault() ?? settings.DcsSavedGamesFolder;
            if (!string.IsNullOrEmpty(folder)) hookIssue = HookInstaller.DiagnoseDeploy(folder);
        }
        catch { }

        // DcsPid and OverlayDeployDiag are supplied through the object initializer rather than the
        // constructor.
        return new HealthInputs(configured, deploy, dcsRunning, hookConnected, ownship,
            ReadOverlayLog(settings.DcsSavedGamesFolder), AppVersionString(), DcsStartUtc(), hookIssue)
        { DcsPid = SaPage.DcsProcessId(), OverlayDeployDiag = OverlayInstaller.DiagnoseOverlayDeploy(settings.DcsGameFolder) };
    }

    public static HealthReport Run(AppSettings settings, DcsConnection connection) =>
        Grade(Gather(settings, connection), DateTime.UtcNow);

    // Reads Saved Games\Logs\modernf15e_overlay.log (shared-read + parse in OverlayLog.cs).
    public static OverlayLogFacts ReadOverlayLog(string? savedGamesFolder)
    {
        // Any exception, such as a read failure or a parse error, is reported as NotFound, the
        // same as a missing file or an empty folder setting.
        try
        {
            if (string.IsNullOrEmpty(savedGamesFolder))
                return OverlayLogFacts.NotFound;
            string p = Path.Combine(savedGamesFolder, "Logs", "modernf15e_overlay.log");
            if (!File.Exists(p))
                return OverlayLogFacts.NotFound;
            string raw;
            // FileShare.ReadWrite allows opening the log even while another process still holds it
            // open for writing.
            using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
                raw = sr.ReadToEnd();
            var t = OverlayLog.Parse(raw);
            // The file's last-write time feeds the live grade's comparison against the DCS start
            // time.
            return new OverlayLogFacts(true, File.GetLastWriteTimeUtc(p),
                t.AppVersion, t.MmfOpened, t.MmfMode, t.Tail, t.Injectors, t.Crash)
            {
                Pid = t.Pid
            };
        }
        catch
        {
            return OverlayLogFacts.NotFound;
        }
    }

    internal static string AppVersionString()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return v is null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    internal static DateTime? DcsStartUtc()
    {
        Process[] procs = Array.Empty<Process>();
        try
        {
            // Processes named "DCS" and "DCS_mt" are both collected, and the first match's start
            // time is used. Any exception, for example from reading StartTime, yields null.
            procs = Process.GetProcessesByName("DCS").Concat(Process.GetProcessesByName("DCS_mt")).ToArray();
            var p = procs.FirstOrDefault();
            return p is null ? (DateTime?)null : p.StartTime.ToUniversalTime();
        }
        catch { return null; }
        finally { foreach (var p in procs) p.Dispose(); }
    }
}

// The scrollable report window (monospace, with Copy report for pasting elsewhere).
public sealed class HealthReportDialog : Form
{
    /// <summary>
    /// Sizable with a minimum size, so the user can widen the window for long unwrapped lines.
    /// </summary>
    public HealthReportDialog(HealthReport report)
    {
        Text = "Modern F-15E — Health Check";
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.Sizable;
        ClientSize = new Size(620, 460);
        MinimumSize = new Size(460, 320);

        // The text is first normalised to \n and then to \r\n so existing CRLF pairs don't become
        // \r\r\n. A multiline TextBox needs \r\n to break lines.
        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Font = new Font(FontFamily.GenericMonospace, 9f),
            Text = report.ReportText.Replace("\r\n", "\n").Replace("\n", "\r\n")
        };

        // With RightToLeft flow the first control added, Close, lands at the right edge and Copy
        // report sits to its left.
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Height = 44, Padding = new Padding(8)
        };
        var ok = new Button { Text = "Close", DialogResult = DialogResult.OK, Width = 90, Height = 28 };
        var copy = new Button { Text = "Copy report", Width = 110, Height = 28 };
        copy.Click += (_, _) =>
        {
            // Copies the original report text, not the normalised display text. Clipboard errors
            // are swallowed so the dialog stays open.
            try { Clipboard.SetText(report.ReportText); } catch { }
        };
        bar.Controls.Add(ok);
        bar.Controls.Add(copy);

        // The bar docks to the bottom and the text box fills whatever space remains.
        Controls.Add(box);
        Controls.Add(bar);
        // Enter triggers Close, which ends the dialog with DialogResult.OK.
        AcceptButton = ok;
    }
}

// Folder prompt for installing the hook: one candidate pre-fills the box, several become a choice;
// Browse stays for a folder that wasn't found.
public sealed class HookInstallDialog : Form
{
    private readonly TextBox _pathBox;
    private readonly ComboBox _pathCombo;
    private readonly bool _multipleFound;

    /// <summary>
    /// Which control is read depends on _multipleFound, which is fixed at construction. The combo
    /// returns null if nothing is selected.
    /// </summary>
    public string? SelectedFolder => _multipleFound ? _pathCombo.SelectedItem as string : _pathBox.Text.Trim();

    public HookInstallDialog(List<string> candidates, bool isUpdate = false)
    {
        // More than one candidate switches to the drop-down. Zero or one keeps the text box, which
        // is pre-filled only when there is exactly one.
        _multipleFound = candidates.Count > 1;
        Text = isUpdate ? "Modern F-15E — Hook Update" : "Modern F-15E — Hook Installation";
        Size = new Size(540, 230);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        Controls.Add(new Label
        {
            Text = isUpdate
                ? "A new version of the DCS hook is available.\nSelect your DCS Saved Games folder to install it."
                : "The DCS Lua hook must be installed to your DCS Saved Games folder\nto enable live tactical data.",
            Location = new Point(16, 16), Size = new Size(500, 36)
        });

        Controls.Add(new Label
        {
            Text = "DCS Saved Games folder:",
            Location = new Point(16, 64), AutoSize = true
        });

        // The text box and the combo share the same position, and only one of them is visible at a
        // time.
        _pathBox = new TextBox
        {
            Location = new Point(16, 84), Size = new Size(400, 23),
            Text = candidates.Count == 1 ? candidates[0] : "",
            // visibility keyed off the DECISION (candidate count), never a combo index.
            Visible = !_multipleFound
        };
        Controls.Add(_pathBox);

        _pathCombo = new ComboBox
        {
            Location = new Point(16, 84), Size = new Size(400, 23),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Visible = _multipleFound
        };
        if (_multipleFound)
        {
            foreach (var c in candidates) _pathCombo.Items.Add(c);
            // Index 0 makes the first candidate the default, so a selection exists as soon as the
            // dialog opens.
            _pathCombo.SelectedIndex = 0;
        }
        Controls.Add(_pathCombo);

        var browse = new Button { Text = "Browse...", Location = new Point(424, 83), Size = new Size(92, 25) };
        browse.Click += OnBrowse;
        Controls.Add(browse);

        var install = new Button
        {
            Text = candidates.Count == 0 ? "Install" : "Install",
            Location = new Point(316, 152), Size = new Size(100, 28), DialogResult = DialogResult.OK
        };
        var skip = new Button
        {
            Text = "Skip", Location = new Point(424, 152), Size = new Size(92, 28), DialogResult = DialogResult.Cancel
        };

        // The hint label fills the row between the path and the buttons. A single candidate gets
        // no hint.
        if (candidates.Count == 0)
        {
            Controls.Add(new Label
            {
                Text = "No DCS installation found — browse to your Saved Games\\DCS folder.",
                ForeColor = Color.Firebrick, Location = new Point(16, 116), Size = new Size(500, 20)
            });
        }
        else if (_multipleFound)
        {
            Controls.Add(new Label
            {
                Text = "Multiple DCS folders found — select the one you actually fly (the folder DCS writes to).",
                ForeColor = Color.DarkOrange, Location = new Point(16, 116), Size = new Size(500, 20)
            });
        }

        Controls.Add(install);
        Controls.Add(skip);
        // Enter triggers Install, closing with OK, and Esc triggers Skip, closing with Cancel.
        AcceptButton = install;
        CancelButton = skip;
    }

    private void OnBrowse(object? sender, EventArgs e)
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Select your DCS Saved Games folder (e.g. Saved Games\\DCS.openbeta)",
            UseDescriptionForTitle = true
        };
        // Browse starts at the typed path when there is one. While the drop-down is showing, the
        // hidden box is usually empty, so the default start folder is used.
        if (!string.IsNullOrWhiteSpace(_pathBox.Text))
            dlg.InitialDirectory = _pathBox.Text;
        // A chosen folder replaces the box text and brings the text box into view in place of the
        // drop-down.
        if (dlg.ShowDialog() == DialogResult.OK)
        {
            _pathBox.Text = dlg.SelectedPath;
            _pathBox.Visible = true;
            _pathCombo.Visible = false;
        }
    }
}
