using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DcsWebDatalink;

namespace DcsControls;

/// <summary>
/// Game controller access for the Controls window. It is a thin layer over TdcInput, which owns
/// the only DirectInput path: enumeration, opening, polling, chord names and modifier state all
/// come from there. Button slots 0..999 are device buttons (0-based) and 1000 + h are the four
/// directions of the first POV hat (0 up, 1 right, 2 down, 3 left).
/// </summary>
public sealed class DeviceService : IDisposable
{
    private const int PovSlot = 1000;

    private readonly TdcInput input = new();

    public readonly record struct DeviceInfo(Guid InstanceGuid, string Name);

    /// <summary>Attached game controllers, DirectInput devices first, then XInput pads.</summary>
    public static List<DeviceInfo> EnumerateDevices() =>
        TdcInput.Enumerate().Select(d => new DeviceInfo(d.Guid, d.ProductName)).ToList();

    /// <summary>
    /// Selects the device to read. Guid.Empty selects nothing, so Poll then reports not ok.
    /// </summary>
    public void Open(Guid guid) => input.DeviceGuid = guid;

    /// <summary>Axes in -1..1 (X, Y, Z, Rx, Ry, Rz, S0, S1), the first hat, and the buttons.</summary>
    public (bool ok, float[] axes, int pov, bool[] buttons) Poll() => input.PollRaw();

    public void Dispose() => input.Dispose();

    public static string AxisName(int axis) => TdcInput.AxisName(axis);

    public static string KeyName(int vk, int mods) => TdcInput.ChordName(vk, mods);

    public static bool IsModifierKey(int vk) => TdcInput.IsModifierVk(vk);

    public static int CurrentModifiers() => TdcInput.CurrentMods();

    /// <summary>
    /// The name shows the 1-based number, as the button test line and DCS's JOY_BTN names do: slot
    /// 0 is "Button 1".
    /// </summary>
    public static string ButtonName(int slot) => slot switch
    {
        PovSlot => "POV Up",
        PovSlot + 1 => "POV Right",
        PovSlot + 2 => "POV Down",
        PovSlot + 3 => "POV Left",
        _ => "Button " + (slot + 1)
    };

    /// <summary>
    /// True when the hat reading lies within 90° of the slot's direction, so a diagonal matches
    /// both neighbouring directions. A centred hat (negative, or 65535 on some drivers) never
    /// matches.
    /// </summary>
    public static bool PovMatches(int slot, int pov)
    {
        if (slot < PovSlot || slot > PovSlot + 3 || pov < 0 || pov >= 36000) return false;
        // Hundredths of a degree clockwise from north, so direction h sits at h × 9000.
        var diff = Math.Abs(pov - (slot - PovSlot) * 9000) % 36000;
        return Math.Min(diff, 36000 - diff) < 9000;
    }

    /// <summary>
    /// Windows virtual key for a DCS keyboard key name as written in a keyboard *.diff.lua
    /// ("A", "7", "Up", "F5", "Num4", "PageDown", ...). Unknown names give 0, which means unbound.
    /// </summary>
    public static int DikToVk(string dcsKeyName)
    {
        var k = dcsKeyName;
        // Letters and digits: VK_A..VK_Z and VK_0..VK_9 equal their ASCII codes.
        if (k.Length == 1 && k[0] is >= 'A' and <= 'Z' or >= '0' and <= '9') return k[0];
        if (k.Length is 2 or 3 && k[0] == 'F' && int.TryParse(k.Substring(1), out var f) && f is >= 1 and <= 24)
            return (int)Keys.F1 + f - 1;
        if (k.Length == 4 && k.StartsWith("Num", StringComparison.Ordinal) && k[3] is >= '0' and <= '9')
            return (int)Keys.NumPad0 + (k[3] - '0');
        return k switch
        {
            "Up" => (int)Keys.Up,
            "Down" => (int)Keys.Down,
            "Left" => (int)Keys.Left,
            "Right" => (int)Keys.Right,
            "Space" => (int)Keys.Space,
            "Enter" or "NumEnter" => (int)Keys.Enter,
            "Tab" => (int)Keys.Tab,
            "Back" => (int)Keys.Back,
            "Home" => (int)Keys.Home,
            "End" => (int)Keys.End,
            "PageUp" => (int)Keys.PageUp,
            "PageDown" => (int)Keys.PageDown,
            "Insert" => (int)Keys.Insert,
            "Delete" => (int)Keys.Delete,
            "Num*" => (int)Keys.Multiply,
            "Num+" => (int)Keys.Add,
            "Num-" => (int)Keys.Subtract,
            "Num." => (int)Keys.Decimal,
            "Num/" => (int)Keys.Divide,
            _ => 0
        };
    }
}
