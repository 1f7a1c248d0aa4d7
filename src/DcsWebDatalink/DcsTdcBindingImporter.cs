using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DcsWebDatalink;

/// <summary>
/// Reads the per-device user binding files DCS saves for the F-15E and pulls out the
/// TDC slew-axis mapping and the AutoAcq switch button mapping.
/// </summary>
/// <remarks>
/// File location under Saved Games, for example:
/// <c>Saved Games/DCS/Config/Input/F-15E/joystick/F-15E_{289A2769-31B6-4353-B179-3A833D024B08}.diff.lua</c>
/// Example content:
/// <code>
/// local diff = {
///   ["axisDiffs"] = {
///     ["a3021cd1cvdJOY_X"] = {
///       ["added"] = {
///         [1] = {
///           ["key"] = "JOY_X",
///         },
///       },
///       ["name"] = "TDC Slew Horizontal",
///     },
///     ["a3033cd1cvdJOY_Y"] = {
///       ["added"] = { [1] = { ["key"] = "JOY_Y", }, },
///       ["name"] = "TDC Slew Vertical",
///     },
///   },
///   ["buttonDiffs"] = { ... },
/// }
/// </code>
/// </remarks>
public static class DcsTdcBindingImporter
{
    /// <summary>
    /// Resolved TDC mapping when found. <paramref name="DeviceGuid"/> is the device the
    /// binding is sourced from; <paramref name="HorizAxisIndex"/> and <paramref name="VertAxisIndex"/>
    /// are zero-based DirectInput axis slots (slot 0 = lX, 1 = lY, 2 = lZ, 3 = lRx, 4 = lRy,
    /// 5 = lRz, 6/7 sliders).
    /// </summary>
    public readonly record struct TdcBindingImport(Guid DeviceGuid, int HorizAxisIndex, int VertAxisIndex);

    /// <summary>
    /// Read the TDC slew bindings from the F-15E joystick binding folder under
    /// <paramref name="savedGamesFolder"/>. Returns the first file that has both
    /// "TDC Slew Horizontal" and "TDC Slew Vertical" axis entries, or null if nothing
    /// usable is in the folder yet. Caller passes <paramref name="preferredGuids"/> with
    /// the currently-detected sticks so multi-device users don't get the wrong file.
    /// </summary>
    public static TdcBindingImport? TryImport(string savedGamesFolder, IReadOnlyCollection<Guid>? preferredGuids)
    {
        if (string.IsNullOrEmpty(savedGamesFolder)) return null;
        // Path layout is fixed to the F-15E joystick folder; other aircraft or device classes are
        // not searched.
        string dir = Path.Combine(savedGamesFolder, "Config", "Input", "F-15E", "joystick");
        if (!Directory.Exists(dir)) return null;

        var candidates = new List<TdcBindingImport>();
        foreach (string file in Directory.EnumerateFiles(dir, "*.diff.lua"))
        {
            string content;
            // An unreadable or locked file is skipped so one bad file cannot stop the search of
            // the rest.
            try { content = File.ReadAllText(file); } catch { continue; }
            TdcBindingImport? parsed = TryParse(Path.GetFileName(file), content);
            if (parsed is not null) candidates.Add(parsed.Value);
        }
        if (candidates.Count == 0) return null;

        // Preference only reorders the choice: if no candidate matches a detected device, the
        // first parsed file is still returned rather than null.
        if (preferredGuids is not null && preferredGuids.Count > 0)
            foreach (var c in candidates)
                if (preferredGuids.Contains(c.DeviceGuid)) return c;

        // Directory enumeration order is not guaranteed, so with several usable files and no
        // preferred match the result depends on file-system order.
        return candidates[0];
    }

    /// <summary>Overload without a device preference.</summary>
    public static TdcBindingImport? TryImport(string savedGamesFolder) => TryImport(savedGamesFolder, null);

    internal static TdcBindingImport? TryParse(string fileName, string content)
    {
        // The device GUID comes only from the braces in the file name; a name without a
        // well-formed 36-character GUID is ignored even if its content is valid.
        var guidMatch = FileGuid.Match(fileName);
        if (!guidMatch.Success || !Guid.TryParse(guidMatch.Groups[1].Value, out Guid deviceGuid)) return null;

        int? horiz = null, vert = null;
        // Regex matches only entries with exactly one key before the name; a later match for the
        // same name overwrites an earlier one, so the last binding in the file wins.
        foreach (Match m in AxisBinding.Matches(content))
        {
            string key = m.Groups[1].Value;
            string name = m.Groups[2].Value;
            // Keys outside the eight mapped DirectInput slots (for example a second slider or POV)
            // are skipped rather than failing the whole file.
            if (!KeyToAxis.TryGetValue(key, out int axisIdx)) continue;
            if (name == "TDC Slew Horizontal") horiz = axisIdx;
            else if (name == "TDC Slew Vertical") vert = axisIdx;
        }
        // Both axes must come from the same file; a device that binds only one slew axis yields
        // nothing, and TryImport moves on to the next file.
        if (horiz is null || vert is null) return null;
        return new TdcBindingImport(deviceGuid, horiz.Value, vert.Value);
    }

    /// <summary>
    /// Resolved AutoAcq switch mapping. FWD, AFT and PUSH are given as zero-based
    /// DirectInput button indices.
    /// </summary>
    public readonly record struct AutoAcqBindingImport(Guid DeviceGuid, int FwdButtonIndex, int AftButtonIndex, int PushButtonIndex);

    /// <summary>
    /// Read the AutoAcq FWD/AFT/PUSH bindings from the same F-15E joystick binding folder
    /// that <see cref="TryImport(string, IReadOnlyCollection{Guid}?)"/> reads. Returns the
    /// first file that has all three bindings, preferring one for <paramref name="preferredGuids"/>,
    /// or null if none is found.
    /// </summary>
    public static AutoAcqBindingImport? TryImportAutoAcq(string savedGamesFolder, IReadOnlyCollection<Guid>? preferredGuids)
    {
        if (string.IsNullOrEmpty(savedGamesFolder)) return null;
        string dir = Path.Combine(savedGamesFolder, "Config", "Input", "F-15E", "joystick");
        if (!Directory.Exists(dir)) return null;

        var candidates = new List<AutoAcqBindingImport>();
        foreach (string file in Directory.EnumerateFiles(dir, "*.diff.lua"))
        {
            string content;
            try { content = File.ReadAllText(file); } catch { continue; }
            AutoAcqBindingImport? parsed = TryParseAutoAcq(Path.GetFileName(file), content);
            if (parsed is not null) candidates.Add(parsed.Value);
        }
        if (candidates.Count == 0) return null;

        // Same selection rule as TryImport: first file for a detected device, else the first file
        // found.
        if (preferredGuids is not null && preferredGuids.Count > 0)
            foreach (var c in candidates)
                if (preferredGuids.Contains(c.DeviceGuid)) return c;

        return candidates[0];
    }

    /// <summary>
    /// Overload without a device preference.
    /// </summary>
    public static AutoAcqBindingImport? TryImportAutoAcq(string savedGamesFolder) => TryImportAutoAcq(savedGamesFolder, null);

    internal static AutoAcqBindingImport? TryParseAutoAcq(string fileName, string content)
    {
        var guidMatch = FileGuid.Match(fileName);
        if (!guidMatch.Success || !Guid.TryParse(guidMatch.Groups[1].Value, out Guid deviceGuid)) return null;

        int? fwd = null, aft = null, push = null;
        foreach (Match m in ButtonBinding.Matches(content))
        {
            // Lua keys are 1-based while DirectInput button indices are 0-based, so subtract one.
            if (!int.TryParse(m.Groups[1].Value, out int keyN) || keyN < 1) continue;
            // Example: "JOY_BTN1" gives index 0 and "JOY_BTN12" gives index 11. Keys of 0 or
            // unparsable numbers were already rejected, so the index is never negative.
            int dInputIdx = keyN - 1;
            string name = m.Groups[2].Value;
            if (name == "Auto Acquisition Switch FWD") fwd = dInputIdx;
            else if (name == "Auto Acquisition Switch AFT") aft = dInputIdx;
            else if (name == "Auto Acquisition Switch PRESS") push = dInputIdx;
        }
        // All three switch positions must be bound on the same device, otherwise the file is not a
        // candidate.
        if (fwd is null || aft is null || push is null) return null;
        return new AutoAcqBindingImport(deviceGuid, fwd.Value, aft.Value, push.Value);
    }

    /// <summary>
    /// Lookup ignores case, but the regex already requires upper-case "JOY_" followed by upper-case
    /// letters, digits or underscores, so lower-case keys never reach here.
    /// </summary>
    private static readonly Dictionary<string, int> KeyToAxis = new(StringComparer.OrdinalIgnoreCase)
    {
        ["JOY_X"] = 0,
        ["JOY_Y"] = 1,
        ["JOY_Z"] = 2,
        ["JOY_RX"] = 3,
        ["JOY_RY"] = 4,
        ["JOY_RZ"] = 5,
        ["JOY_SLIDER1"] = 6,
        ["JOY_SLIDER2"] = 7,
    };

    // axisDiffs entries look like:
    //   ["a3021cd1cvdJOY_X"] = {
    //     ["added"] = { [1] = { ["key"] = "JOY_X", }, },
    //     ["name"] = "TDC Slew Horizontal",
    //   },
    // We anchor on the inner key (JOY_X) and the two closing braces after it, then
    // grab the friendly name string.
    private static readonly Regex AxisBinding = new(
        @"\[""key""\]\s*=\s*""(JOY_[A-Z0-9_]+)""\s*,\s*\}\s*,\s*\}\s*,\s*\[""name""\]\s*=\s*""([^""]+)""",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Takes the first brace-enclosed 36-character run; Guid.TryParse still checks that the hyphens
    /// and digits form a real GUID.
    /// </summary>
    private static readonly Regex FileGuid = new(@"\{([0-9A-Fa-f-]{36})\}", RegexOptions.Compiled);

    // Matches a button binding entry in the same lua binding file. The format mirrors
    // axisDiffs but with "buttonDiffs":
    //   ["a3003cd1cvdJOY_BTN2"] = {
    //     ["added"] = { [1] = { ["key"] = "JOY_BTN2", }, },
    //     ["name"] = "Laser Arm",
    //   },
    // The 1-based "key" number maps to a 0-based DInput button index after subtracting 1.
    private static readonly Regex ButtonBinding = new(
        @"\[""key""\]\s*=\s*""JOY_BTN(\d+)""\s*,\s*\}\s*,\s*\}\s*,\s*\[""name""\]\s*=\s*""([^""]+)""",
        RegexOptions.Compiled | RegexOptions.Singleline);
}
