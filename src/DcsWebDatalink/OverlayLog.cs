using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace DcsWebDatalink;

// Pure parsing/diagnostics for the overlay launcher's log.
public static class OverlayLog
{
    // Scans the raw unfiltered log text for the DLL build version, the MFD shared-memory
    // handle direction, the recent diagnostic tail, the distinctive injector lines and the
    // last fatal crash, plus the init thread PID. Any part that can't be found comes back
    // null/empty.
    public static (string? AppVersion,
                   bool MmfOpened, string? MmfMode,
                   string Tail, string Injectors, string Crash,
                   int? Pid) Parse(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return (null, false, null, "", "", "", null);
        string? buildVersion = null;
        // Only the first "app v" in the text is used, so a later version line in an appended log
        // is ignored.
        var at = text.IndexOf("app v", StringComparison.OrdinalIgnoreCase);
        if (at >= 0)
        {
            var i = at + "app v".Length;
            var end = i;
            while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.')) end++;
            if (end > i) buildVersion = text.Substring(i, end - i);
        }
        bool opened = text.IndexOf("mmf: opened Local\\WDL_MFD", StringComparison.OrdinalIgnoreCase) >= 0;
        string? access = null;
        if (opened)
        {
            // The "(rw)" and "(ro)" markers are searched across the whole text, not just the mmf
            // line, and "rw" wins if both appear.
            if (text.IndexOf("(rw)", StringComparison.OrdinalIgnoreCase) >= 0) access = "rw";
            else if (text.IndexOf("(ro)", StringComparison.OrdinalIgnoreCase) >= 0) access = "ro";
        }
        // Normalizing CRLF first keeps stray '\r' off line ends; blank lines are dropped before
        // counting the tail.
        var lines = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Length > 0).ToArray();
        // Keeps at most the last 20 non-empty lines; fewer lines are returned whole.
        var tail = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 20)));
        // Each injector line is cut to start at the marker, so timestamps fall away and repeats
        // collapse under Distinct.
        var injectorLines = string.Join("\n", lines
            .Where(l => l.Contains("MODSCAN-INJECTOR", StringComparison.OrdinalIgnoreCase))
            .Select(l => { var j = l.IndexOf("MODSCAN-INJECTOR", StringComparison.OrdinalIgnoreCase); return "  " + (j >= 0 ? l.Substring(j) : l); })
            .Distinct());
        var crashLine = lines.LastOrDefault(l => l.Contains("FATAL CRASH", StringComparison.OrdinalIgnoreCase)) ?? "";
        int? initThreadPid = null;
        var pidMatch = Regex.Match(text, @"init thread start \(pid=(\d+)\)");
        // TryParse leaves the PID null when the digits overflow an int.
        if (pidMatch.Success && int.TryParse(pidMatch.Groups[1].Value, out var p)) initThreadPid = p;
        return (buildVersion, opened, access, tail, injectorLines, crashLine, initThreadPid);
    }
}
