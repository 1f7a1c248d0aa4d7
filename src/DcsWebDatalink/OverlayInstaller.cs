using System.Reflection;
using System.Security.Cryptography;

namespace DcsWebDatalink;

/// <summary>
/// The cockpit overlay: the embedded overlay.dll, deployed as bin\version.dll in the DCS game folder.
/// </summary>
public static class OverlayInstaller
{
    internal const string OverlayResource = "DcsWebDatalink.Resources.overlay.dll";
    internal const string OverlayFileName = "version.dll";

    public static bool HasEmbeddedOverlay => ReadEmbedded(OverlayResource) != null;

    /// <summary>Null when this build does not carry the resource.</summary>
    internal static byte[]? ReadEmbedded(string resource)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        if (stream == null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>True when the file's bytes are the resource's (compared by SHA-256).</summary>
    internal static bool SameAsEmbedded(string path, string resource)
    {
        var bytes = ReadEmbedded(resource);
        return bytes != null && File.Exists(path)
            && SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(SHA256.HashData(bytes));
    }

    /// <summary>True when the overlay at path differs from the one this build carries.</summary>
    public static bool OverlayChanged(string path) => !SameAsEmbedded(path, OverlayResource);

    /// <summary>One short line on bin\version.dll for the health report.</summary>
    public static string DiagnoseOverlayDeploy(string? gameFolder)
    {
        if (string.IsNullOrEmpty(gameFolder) || !Directory.Exists(gameFolder)) return "no DCS game folder set";
        var target = Path.Combine(gameFolder, "bin", OverlayFileName);
        if (!File.Exists(target)) return $"missing ({target})";
        return OverlayChanged(target) ? "differs from this build" : "matches this build";
    }
}
