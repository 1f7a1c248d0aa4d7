using System.Text.RegularExpressions;

namespace DcsWebDatalink;

/// <summary>Line edits of Export.lua that take our entry out and leave the player's lines alone.</summary>
public static class UninstallCleanup
{
    // A line with its own line ending, so kept lines keep theirs.
    private static readonly Regex LineRegex = new Regex(".*(\r\n|\n|$)");

    /// <summary>Drops every line that contains the marker.</summary>
    public static string StripLinesWithMarker(string content, string marker) =>
        LineRegex.Replace(content, m => m.Value.Contains(marker) ? "" : m.Value);

    /// <summary>Prefixes "-- " to each line that contains the marker and is not commented out yet.</summary>
    public static string CommentOutLinesWithMarker(string content, string marker) =>
        LineRegex.Replace(content, m => m.Value.Contains(marker) && !m.Value.TrimStart().StartsWith("--") ? "-- " + m.Value : m.Value);
}
