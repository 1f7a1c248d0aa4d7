// Stand-in for the DirectInput device API (Vortice.DirectInput) used by the app here on Linux.
// The attached devices are the lines of the text file named by the DINPUT_DEVICES environment
// variable, read afresh on every enumeration and every poll.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Vortice.DirectInput;

/// <summary>
/// One attached device as its line in the DINPUT_DEVICES file describes it:
/// <c>{guid} | Product name | x y z rx ry rz s0 s1 | pov | buttons</c>. Axes are -1000..1000
/// (fewer than eight values give a device with fewer axes), pov is -1 (centred) or hundredths
/// of a degree (an empty field gives a device without a hat), buttons a string of 0/1.
/// Blank lines and lines starting with <c>#</c> are ignored, and so are malformed ones.
/// </summary>
internal sealed class DeviceLine
{
    private DeviceLine(Guid guid, string productName, int[] axes, int? pov, bool[] buttons)
    { Guid = guid; ProductName = productName; Axes = axes; Pov = pov; Buttons = buttons; }

    public Guid Guid { get; }
    public string ProductName { get; }
    public int[] Axes { get; }
    public int? Pov { get; }
    public bool[] Buttons { get; }

    /// <summary>All devices in the file; no variable, no file or an unreadable file → none.</summary>
    public static List<DeviceLine> ReadAll()
    {
        var list = new List<DeviceLine>();
        var path = Environment.GetEnvironmentVariable("DINPUT_DEVICES");
        if (string.IsNullOrEmpty(path)) return list;
        string text;
        try
        {
            // Shared access so a test can rewrite the file while the app polls it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            text = sr.ReadToEnd();
        }
        catch (Exception) { return list; }

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            if (TryParse(line, out var d)) list.Add(d!);
        }
        return list;
    }

    /// <summary>The line for <paramref name="guid"/>, or null when it is not in the file now.</summary>
    public static DeviceLine? Find(Guid guid) => ReadAll().Find(d => d.Guid == guid);

    private static bool TryParse(string line, out DeviceLine? device)
    {
        device = null;
        var f = line.Split('|');
        if (f.Length < 5 || !Guid.TryParse(f[0].Trim(), out var guid)) return false;

        var axisText = f[2].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (axisText.Length > 8) return false;
        var axes = new int[axisText.Length];
        for (int i = 0; i < axes.Length; i++)
            if (!int.TryParse(axisText[i], out axes[i])) return false;

        int? pov = null;
        var povText = f[3].Trim();
        if (povText.Length > 0)
        {
            if (!int.TryParse(povText, out var p)) return false;
            pov = p;
        }

        var buttonText = f[4].Trim();
        var buttons = new bool[buttonText.Length];
        for (int i = 0; i < buttons.Length; i++) buttons[i] = buttonText[i] == '1';

        device = new DeviceLine(guid, f[1].Trim(), axes, pov, buttons);
        return true;
    }
}
