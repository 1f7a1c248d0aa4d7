using System.IO;
using System.Linq;

namespace App.HookInstaller;

/// <summary>The overlay's config, bin\overlay.cfg: plain key=value lines.</summary>
public static class VrConfigPatcher
{
    public static bool IsVrModAvailable() => GamePaths.IsVrModAvailable();

    internal static string ConfigPath(string gameFolder) => Path.Combine(gameFolder, "bin", "overlay.cfg");

    /// <summary>Makes the config hold stereo=float and keeps its other lines. Throws on I/O failure.</summary>
    public static void EnsureStereoFloat(string gameFolder)
    {
        var path = ConfigPath(gameFolder);
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        lines.RemoveAll(l => l.Split('=')[0].Trim() == "stereo");
        lines.Add("stereo=float");
        File.WriteAllLines(path, lines);
    }
}
