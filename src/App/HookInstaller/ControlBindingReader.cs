/*
 * Reads saved control-binding files (*.diff.lua) from a user's saved-games input folders and pulls
 * out specific bindings by matching the Lua table text with regular expressions instead of running
 * Lua. Each public Load method scans every diff file in the joystick folder, or the keyboard
 * folder for LoadKeyboardTdcSwitch, and passes the file name and text to a matching Parse method.
 * The device GUID comes from the file name, while the key and command name come from the file
 * content. When several devices give a complete binding, the first one whose GUID is in
 * preferredDevices is chosen, otherwise the first one found. A shared modifier parser turns the
 * optional reformers list into BindingModifiers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DcsWebDatalink;

namespace App.HookInstaller
{
    /// <summary>
    /// Holds no mutable state: the only fields are static readonly regexes and a lookup table, so
    /// the methods can be called in any order and from any thread.
    /// </summary>
    public static class ControlBindingReader
    {
        /// <summary>
        /// Maps axis key names to zero-based axis indices, ignoring case, so "joy_rx" gives 3.
        /// ParseTdcSlew skips any JOY_ axis key not listed here.
        /// </summary>
        private static readonly Dictionary<string, int> AxisIndexByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["JOY_X"] = 0,
            ["JOY_Y"] = 1,
            ["JOY_Z"] = 2,
            ["JOY_RX"] = 3,
            ["JOY_RY"] = 4,
            ["JOY_RZ"] = 5,
            ["JOY_SLIDER1"] = 6,
            ["JOY_SLIDER2"] = 7
        };

        /// <summary>
        /// Matches a ["key"] = "JOY_..." entry, an optional ["reformers"] = {...} block captured as
        /// mods, the two closing braces of the enclosing tables, and then the ["name"] = "..." that
        /// follows. Each match therefore ties one key to its command name. Singleline lets .*?
        /// cross line breaks, and the lazy match ends mods at the first closing brace, so it
        /// expects a reformer list with no nested braces.
        /// </summary>
        private static readonly Regex AxisBindingRegex = new Regex(
            "\\[\"key\"\\]\\s*=\\s*\"(JOY_[A-Z0-9_]+)\"\\s*,\\s*(?:\\[\"reformers\"\\]\\s*=\\s*\\{(?<mods>.*?)\\}\\s*,\\s*)?\\}\\s*,\\s*\\}\\s*,\\s*\\[\"name\"\\]\\s*=\\s*\"(?<name>[^\"]+)\"",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Finds a brace-wrapped 36-character run of hex digits and dashes in the file name. The
        /// character class also accepts strings that are not valid GUIDs, so every caller still
        /// runs Guid.TryParse on group 1.
        /// </summary>
        private static readonly Regex DeviceGuidRegex = new Regex(
            "\\{([0-9A-Fa-f-]{36})\\}",
            RegexOptions.Compiled);

        /// <summary>
        /// Same shape as AxisBindingRegex, but the key must be JOY_BTN followed only by digits.
        /// Group 1 holds the one-based button number as text.
        /// </summary>
        private static readonly Regex ButtonBindingRegex = new Regex(
            "\\[\"key\"\\]\\s*=\\s*\"JOY_BTN(\\d+)\"\\s*,\\s*(?:\\[\"reformers\"\\]\\s*=\\s*\\{(?<mods>.*?)\\}\\s*,\\s*)?\\}\\s*,\\s*\\}\\s*,\\s*\\[\"name\"\\]\\s*=\\s*\"(?<name>[^\"]+)\"",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Allows any uppercase letters, digits or underscores after JOY_BTN, so plain buttons and
        /// longer hat-style key names both match. Group 1 is the whole key string, not a number.
        /// </summary>
        private static readonly Regex HatButtonBindingRegex = new Regex(
            "\\[\"key\"\\]\\s*=\\s*\"(JOY_BTN[A-Z0-9_]*)\"\\s*,\\s*(?:\\[\"reformers\"\\]\\s*=\\s*\\{(?<mods>.*?)\\}\\s*,\\s*)?\\}\\s*,\\s*\\}\\s*,\\s*\\[\"name\"\\]\\s*=\\s*\"(?<name>[^\"]+)\"",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Accepts any quoted key string. It is used for keyboard files, where keys are not JOY_
        /// names.
        /// </summary>
        private static readonly Regex KeyBindingRegex = new Regex(
            "\\[\"key\"\\]\\s*=\\s*\"([^\"]+)\"\\s*,\\s*(?:\\[\"reformers\"\\]\\s*=\\s*\\{(?<mods>.*?)\\}\\s*,\\s*)?\\}\\s*,\\s*\\}\\s*,\\s*\\[\"name\"\\]\\s*=\\s*\"(?<name>[^\"]+)\"",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Pulls each quoted token out of the reformers text, so {"LCtrl", "JOY_BTN3"} yields two
        /// tokens.
        /// </summary>
        private static readonly Regex QuotedTokenRegex = new Regex(
            "\"([^\"]+)\"",
            RegexOptions.Compiled);

        /// <summary>
        /// Lenient form: unrecognized reformer tokens are dropped and the recognized ones are still
        /// returned. A binding with no reformers block gives BindingModifiers.None.
        /// </summary>
        internal static BindingModifiers ReadModifiers(Match match)
        {
            Group mods = match.Groups["mods"];
            if (!mods.Success)
            {
                return BindingModifiers.None;
            }
            return ParseModifiers(mods.Value, out _);
        }

        /// <summary>
        /// Strict form used by the button parsers: a missing reformers block counts as success with
        /// None, but any token ParseModifiers cannot classify rejects the binding. Callers then
        /// skip it rather than import it without the modifier.
        /// </summary>
        internal static bool TryReadModifiers(Match match, out BindingModifiers modifiers)
        {
            Group mods = match.Groups["mods"];
            if (!mods.Success)
            {
                modifiers = BindingModifiers.None;
                return true;
            }

            modifiers = ParseModifiers(mods.Value, out int unknownCount);
            if (unknownCount > 0)
            {
                modifiers = BindingModifiers.None;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Folds the tokens into a bit set (Ctrl 1, Shift 2, Alt 4) plus an optional zero-based
        /// joystick button. For example, "LCtrl", "RShift", "JOY_BTN5" gives flags 3 and joyButton
        /// 4 with unknownCount 0.
        /// </summary>
        internal static BindingModifiers ParseModifiers(string text, out int unknownCount)
        {
            int flags = 0;
            int? joyButton = null;
            unknownCount = 0;

            foreach (Match token in QuotedTokenRegex.Matches(text))
            {
                string name = token.Groups[1].Value;
                // Only the suffix is tested, so "LCtrl" and "RCtrl" both set bit 1. Ctrl is
                // checked before Shift and Alt, so a token is counted once, under the first suffix
                // it matches.
                if (name.EndsWith("Ctrl", StringComparison.OrdinalIgnoreCase))
                {
                    flags |= 1;
                }
                else if (name.EndsWith("Shift", StringComparison.OrdinalIgnoreCase))
                {
                    flags |= 2;
                }
                else if (name.EndsWith("Alt", StringComparison.OrdinalIgnoreCase))
                {
                    flags |= 4;
                }
                else if (name.StartsWith("JOY_BTN", StringComparison.OrdinalIgnoreCase)
                         && int.TryParse(name.AsSpan("JOY_BTN".Length), out int button)
                         && button >= 1)
                {
                    // Converts the one-based number to zero-based, so "JOY_BTN5" becomes 4. Only
                    // the first joystick-button modifier is kept; later ones are ignored but are
                    // not counted as unknown.
                    joyButton ??= button - 1;
                }
                else
                {
                    // Anything else lands here, including "JOY_BTN0" and names with no digits
                    // after the prefix. These counts make TryReadModifiers reject the binding.
                    unknownCount++;
                }
            }

            return new BindingModifiers(flags, joyButton);
        }

        /// <summary>
        /// Returns the TDC slew axes from the first joystick diff file, in enumeration order, that
        /// binds both axes, preferring a device listed in preferredDevices. Returns null for an
        /// empty path, a missing folder or no complete binding.
        /// </summary>
        public static TdcBindingImport? LoadTdcSlew(string savedGamesDir, IReadOnlyCollection<Guid> preferredDevices)
        {
            if (string.IsNullOrEmpty(savedGamesDir))
            {
                return null;
            }

            string directory = Path.Combine(savedGamesDir, "Config", "Input", "F-15E", "joystick");
            if (!Directory.Exists(directory))
            {
                return null;
            }

            var found = new List<TdcBindingImport>();
            // Each diff file belongs to one device, whose GUID is in the file name that
            // ParseTdcSlew reads.
            foreach (string file in Directory.EnumerateFiles(directory, "*.diff.lua"))
            {
                try
                {
                    // The catch below swallows read errors and anything thrown during parsing, so
                    // one bad file never stops the scan of the others.
                    TdcBindingImport? binding = ParseTdcSlew(Path.GetFileName(file), File.ReadAllText(file));
                    if (binding.HasValue)
                    {
                        found.Add(binding.Value);
                    }
                }
                catch
                {
                    // Skip files that cannot be read.
                }
            }

            if (found.Count == 0)
            {
                return null;
            }

            // A null or empty preference list is treated the same as no preference. Candidates are
            // checked in file enumeration order, so when two preferred devices both qualify, the
            // one whose file came first wins, whatever the order of preferredDevices.
            if (preferredDevices != null && preferredDevices.Count > 0)
            {
                foreach (TdcBindingImport binding in found)
                {
                    if (preferredDevices.Contains(binding.DeviceGuid))
                    {
                        return binding;
                    }
                }
            }

            // With no preferred match, the first complete binding found is returned.
            return found[0];
        }

        public static TdcBindingImport? LoadTdcSlew(string savedGamesDir)
        {
            // Passes no preference, so the result is the first complete binding found.
            return LoadTdcSlew(savedGamesDir, (IReadOnlyCollection<Guid>)null);
        }

        /// <summary>
        /// Returns null unless the file name holds a parsable GUID and the content binds both the
        /// "TDC Slew Horizontal" and "TDC Slew Vertical" commands to known axes.
        /// </summary>
        internal static TdcBindingImport? ParseTdcSlew(string fileName, string content)
        {
            Match guidMatch = DeviceGuidRegex.Match(fileName);
            if (!guidMatch.Success || !Guid.TryParse(guidMatch.Groups[1].Value, out Guid deviceGuid))
            {
                return null;
            }

            int? horizontalAxis = null;
            int? verticalAxis = null;

            // Later matches overwrite earlier ones, so if a command is bound twice in one file,
            // the last binding wins. Axis modifiers are captured by the regex but not read here.
            foreach (Match match in AxisBindingRegex.Matches(content))
            {
                if (!AxisIndexByKey.TryGetValue(match.Groups[1].Value, out int axis))
                {
                    continue;
                }

                switch (match.Groups["name"].Value)
                {
                    case "TDC Slew Horizontal":
                        horizontalAxis = axis;
                        break;
                    case "TDC Slew Vertical":
                        verticalAxis = axis;
                        break;
                }
            }

            // Both axes are required; a file binding only the horizontal axis gives null.
            if (!horizontalAxis.HasValue || !verticalAxis.HasValue)
            {
                return null;
            }

            return new TdcBindingImport(deviceGuid, horizontalAxis.Value, verticalAxis.Value);
        }

        /// <summary>
        /// Follows the same scan, preference and fallback rules as LoadTdcSlew, using
        /// ParseAutoAcquisition for each file.
        /// </summary>
        public static AutoAcqBindingImport? LoadAutoAcquisition(string savedGamesDir, IReadOnlyCollection<Guid> preferredDevices)
        {
            if (string.IsNullOrEmpty(savedGamesDir))
            {
                return null;
            }

            string directory = Path.Combine(savedGamesDir, "Config", "Input", "F-15E", "joystick");
            if (!Directory.Exists(directory))
            {
                return null;
            }

            var found = new List<AutoAcqBindingImport>();
            foreach (string file in Directory.EnumerateFiles(directory, "*.diff.lua"))
            {
                try
                {
                    AutoAcqBindingImport? binding = ParseAutoAcquisition(Path.GetFileName(file), File.ReadAllText(file));
                    if (binding.HasValue)
                    {
                        found.Add(binding.Value);
                    }
                }
                catch
                {
                    // Skip files that cannot be read.
                }
            }

            if (found.Count == 0)
            {
                return null;
            }

            if (preferredDevices != null && preferredDevices.Count > 0)
            {
                foreach (AutoAcqBindingImport binding in found)
                {
                    if (preferredDevices.Contains(binding.DeviceGuid))
                    {
                        return binding;
                    }
                }
            }

            return found[0];
        }

        public static AutoAcqBindingImport? LoadAutoAcquisition(string savedGamesDir)
        {
            return LoadAutoAcquisition(savedGamesDir, (IReadOnlyCollection<Guid>)null);
        }

        /// <summary>
        /// Needs all three switch directions bound to numbered buttons with recognizable modifiers.
        /// For example, "JOY_BTN12" named "Auto Acquisition Switch FWD" with no reformers sets
        /// forwardButton to 11 and forwardModifiers to None.
        /// </summary>
        internal static AutoAcqBindingImport? ParseAutoAcquisition(string fileName, string content)
        {
            Match guidMatch = DeviceGuidRegex.Match(fileName);
            if (!guidMatch.Success || !Guid.TryParse(guidMatch.Groups[1].Value, out Guid deviceGuid))
            {
                return null;
            }

            int? forwardButton = null;
            int? aftButton = null;
            int? pressButton = null;
            BindingModifiers forwardModifiers = default;
            BindingModifiers aftModifiers = default;
            BindingModifiers pressModifiers = default;

            foreach (Match match in ButtonBindingRegex.Matches(content))
            {
                // Button 0, a non-numeric value or any unrecognized reformer makes the match skip
                // entirely. If that was the only binding for one direction, that direction stays
                // unset and the whole result becomes null.
                if (!int.TryParse(match.Groups[1].Value, out int buttonNumber)
                    || buttonNumber < 1
                    || !TryReadModifiers(match, out BindingModifiers modifiers))
                {
                    continue;
                }

                int button = buttonNumber - 1;
                switch (match.Groups["name"].Value)
                {
                    case "Auto Acquisition Switch FWD":
                        forwardButton = button;
                        forwardModifiers = modifiers;
                        break;
                    case "Auto Acquisition Switch AFT":
                        aftButton = button;
                        aftModifiers = modifiers;
                        break;
                    case "Auto Acquisition Switch PRESS":
                        pressButton = button;
                        pressModifiers = modifiers;
                        break;
                }
            }

            // All three directions must be present, because AutoAcqBindingImport takes non-null
            // button indices.
            if (!forwardButton.HasValue || !aftButton.HasValue || !pressButton.HasValue)
            {
                return null;
            }

            return new AutoAcqBindingImport(
                deviceGuid,
                forwardButton.Value,
                aftButton.Value,
                pressButton.Value,
                forwardModifiers,
                aftModifiers,
                pressModifiers);
        }

        /// <summary>
        /// Same scan, preference and fallback rules as LoadTdcSlew, applied to the single visor
        /// toggle button.
        /// </summary>
        public static HelmetVisorBinding? LoadHelmetVisor(string savedGamesDir, IReadOnlyCollection<Guid> preferredDevices)
        {
            if (string.IsNullOrEmpty(savedGamesDir))
            {
                return null;
            }

            string directory = Path.Combine(savedGamesDir, "Config", "Input", "F-15E", "joystick");
            if (!Directory.Exists(directory))
            {
                return null;
            }

            var found = new List<HelmetVisorBinding>();
            foreach (string file in Directory.EnumerateFiles(directory, "*.diff.lua"))
            {
                try
                {
                    HelmetVisorBinding? binding = ParseHelmetVisor(Path.GetFileName(file), File.ReadAllText(file));
                    if (binding.HasValue)
                    {
                        found.Add(binding.Value);
                    }
                }
                catch
                {
                    // Skip files that cannot be read.
                }
            }

            if (found.Count == 0)
            {
                return null;
            }

            if (preferredDevices != null && preferredDevices.Count > 0)
            {
                foreach (HelmetVisorBinding binding in found)
                {
                    if (preferredDevices.Contains(binding.DeviceGuid))
                    {
                        return binding;
                    }
                }
            }

            return found[0];
        }

        public static HelmetVisorBinding? LoadHelmetVisor(string savedGamesDir)
        {
            return LoadHelmetVisor(savedGamesDir, (IReadOnlyCollection<Guid>)null);
        }

        internal static HelmetVisorBinding? ParseHelmetVisor(string fileName, string content)
        {
            Match guidMatch = DeviceGuidRegex.Match(fileName);
            if (!guidMatch.Success || !Guid.TryParse(guidMatch.Groups[1].Value, out Guid deviceGuid))
            {
                return null;
            }

            // Returns on the first qualifying match, unlike the multi-command parsers, where the
            // last match wins. The name test is an exact, case-sensitive comparison.
            foreach (Match match in ButtonBindingRegex.Matches(content))
            {
                if (match.Groups["name"].Value == "Helmet Visor/NVG Toggle"
                    && int.TryParse(match.Groups[1].Value, out int buttonNumber)
                    && buttonNumber >= 1
                    && TryReadModifiers(match, out BindingModifiers modifiers))
                {
                    return new HelmetVisorBinding(deviceGuid, buttonNumber - 1, modifiers);
                }
            }

            return null;
        }

        /// <summary>
        /// Same scan, preference and fallback rules as LoadTdcSlew, applied to the single "Boat
        /// Switch AFT" button.
        /// </summary>
        public static BoatSwitchBinding? LoadBoatSwitch(string savedGamesDir, IReadOnlyCollection<Guid> preferredDevices)
        {
            if (string.IsNullOrEmpty(savedGamesDir))
            {
                return null;
            }

            string directory = Path.Combine(savedGamesDir, "Config", "Input", "F-15E", "joystick");
            if (!Directory.Exists(directory))
            {
                return null;
            }

            var found = new List<BoatSwitchBinding>();
            foreach (string file in Directory.EnumerateFiles(directory, "*.diff.lua"))
            {
                try
                {
                    BoatSwitchBinding? binding = ParseBoatSwitch(Path.GetFileName(file), File.ReadAllText(file));
                    if (binding.HasValue)
                    {
                        found.Add(binding.Value);
                    }
                }
                catch
                {
                    // Skip files that cannot be read.
                }
            }

            if (found.Count == 0)
            {
                return null;
            }

            if (preferredDevices != null && preferredDevices.Count > 0)
            {
                foreach (BoatSwitchBinding binding in found)
                {
                    if (preferredDevices.Contains(binding.DeviceGuid))
                    {
                        return binding;
                    }
                }
            }

            return found[0];
        }

        public static BoatSwitchBinding? LoadBoatSwitch(string savedGamesDir)
        {
            return LoadBoatSwitch(savedGamesDir, (IReadOnlyCollection<Guid>)null);
        }

        internal static BoatSwitchBinding? ParseBoatSwitch(string fileName, string content)
        {
            Match guidMatch = DeviceGuidRegex.Match(fileName);
            if (!guidMatch.Success || !Guid.TryParse(guidMatch.Groups[1].Value, out Guid deviceGuid))
            {
                return null;
            }

            // The first "Boat Switch AFT" binding with a valid button and recognizable modifiers
            // is returned; later ones are never examined.
            foreach (Match match in ButtonBindingRegex.Matches(content))
            {
                if (match.Groups["name"].Value == "Boat Switch AFT"
                    && int.TryParse(match.Groups[1].Value, out int buttonNumber)
                    && buttonNumber >= 1
                    && TryReadModifiers(match, out BindingModifiers modifiers))
                {
                    return new BoatSwitchBinding(deviceGuid, buttonNumber - 1, modifiers);
                }
            }

            return null;
        }

        /// <summary>
        /// Same scan, preference and fallback rules as LoadTdcSlew, but the result holds four raw
        /// key strings rather than indices.
        /// </summary>
        public static ButtonBindingImport? LoadTdcSwitch(string savedGamesDir, IReadOnlyCollection<Guid> preferredDevices)
        {
            if (string.IsNullOrEmpty(savedGamesDir))
            {
                return null;
            }

            string directory = Path.Combine(savedGamesDir, "Config", "Input", "F-15E", "joystick");
            if (!Directory.Exists(directory))
            {
                return null;
            }

            var found = new List<ButtonBindingImport>();
            foreach (string file in Directory.EnumerateFiles(directory, "*.diff.lua"))
            {
                try
                {
                    ButtonBindingImport? binding = ParseTdcSwitch(Path.GetFileName(file), File.ReadAllText(file));
                    if (binding.HasValue)
                    {
                        found.Add(binding.Value);
                    }
                }
                catch
                {
                    // Skip files that cannot be read.
                }
            }

            if (found.Count == 0)
            {
                return null;
            }

            if (preferredDevices != null && preferredDevices.Count > 0)
            {
                foreach (ButtonBindingImport binding in found)
                {
                    if (preferredDevices.Contains(binding.DeviceGuid))
                    {
                        return binding;
                    }
                }
            }

            return found[0];
        }

        public static ButtonBindingImport? LoadTdcSwitch(string savedGamesDir)
        {
            return LoadTdcSwitch(savedGamesDir, (IReadOnlyCollection<Guid>)null);
        }

        internal static ButtonBindingImport? ParseTdcSwitch(string fileName, string content)
        {
            Match guidMatch = DeviceGuidRegex.Match(fileName);
            if (!guidMatch.Success || !Guid.TryParse(guidMatch.Groups[1].Value, out Guid deviceGuid))
            {
                return null;
            }

            string up = null;
            string down = null;
            string left = null;
            string right = null;

            // Stores the full key text, such as "JOY_BTN7", rather than a parsed number, so
            // hat-style names that are not plain digits are kept. Reformers are matched but
            // ignored, and for a repeated command the last match wins.
            foreach (Match match in HatButtonBindingRegex.Matches(content))
            {
                string key = match.Groups[1].Value;
                switch (match.Groups["name"].Value)
                {
                    case "TDC Switch UP":
                        up = key;
                        break;
                    case "TDC Switch DOWN":
                        down = key;
                        break;
                    case "TDC Switch LEFT":
                        left = key;
                        break;
                    case "TDC Switch RIGHT":
                        right = key;
                        break;
                }
            }

            // Any of the four directions missing means no binding for this device.
            if (up == null || down == null || left == null || right == null)
            {
                return null;
            }

            return new ButtonBindingImport(deviceGuid, up, down, left, right);
        }

        /// <summary>
        /// Reads the keyboard folder instead of the joystick one. Keyboard files carry no device
        /// GUID, so there is no preference step: the first file, in enumeration order, that binds
        /// all four directions is returned at once.
        /// </summary>
        public static KeyboardBinding? LoadKeyboardTdcSwitch(string savedGamesDir)
        {
            if (string.IsNullOrEmpty(savedGamesDir))
            {
                return null;
            }

            string directory = Path.Combine(savedGamesDir, "Config", "Input", "F-15E", "keyboard");
            if (!Directory.Exists(directory))
            {
                return null;
            }

            foreach (string file in Directory.EnumerateFiles(directory, "*.diff.lua"))
            {
                try
                {
                    KeyboardBinding? binding = ParseKeyboardTdcSwitch(File.ReadAllText(file));
                    if (binding.HasValue)
                    {
                        return binding;
                    }
                }
                catch
                {
                    // Skip files that cannot be read.
                }
            }

            return null;
        }

        internal static KeyboardBinding? ParseKeyboardTdcSwitch(string content)
        {
            string up = null;
            string down = null;
            string left = null;
            string right = null;

            // Any quoted key is accepted, and a repeated command keeps its last match. Reformers
            // are not read, so keyboard modifiers are not part of the result.
            foreach (Match match in KeyBindingRegex.Matches(content))
            {
                string key = match.Groups[1].Value;
                switch (match.Groups["name"].Value)
                {
                    case "TDC Switch UP":
                        up = key;
                        break;
                    case "TDC Switch DOWN":
                        down = key;
                        break;
                    case "TDC Switch LEFT":
                        left = key;
                        break;
                    case "TDC Switch RIGHT":
                        right = key;
                        break;
                }
            }

            // All four directions are required, just as in ParseTdcSwitch.
            if (up == null || down == null || left == null || right == null)
            {
                return null;
            }

            return new KeyboardBinding(up, down, left, right);
        }
    }
}
