using System.Runtime.InteropServices;
using Vortice.DirectInput;

namespace DcsWebDatalink;

/// <summary>
/// In-cockpit Target Designator Controller (TDC). The F-15E acquires a TDC
/// device and reads it via RawInput. Seconds can't synthesize that (synthesized
/// input is a replica with LocalFlags=0x8, and for a locally-owned device such
/// flags also strip .data of Local ownership -> 0 inputs). So the mod reads the
/// configured joystick CLIENT-SIDE here and pushes {x,y} via the same tcw.set
/// channel, which the cockpit glue applies as real tdcx/tdcy (edge-driven).
/// </summary>
public sealed class TdcInput : IDisposable
{
    // ---- axis selectors ----
    public const int AxisX = 0, AxisY = 1, AxisZ = 2, AxisRx = 3, AxisRy = 4, AxisRz = 5,
                     AxisS0 = 6, AxisS1 = 7, AxisCountConst = 8;
    /// <summary>
    /// Empty means no device is chosen, so Poll reports not ok and EnsureDevice never opens
    /// anything.
    /// </summary>
    public Guid DeviceGuid { get; set; } = Guid.Empty;
    public int AxisXSel { get; set; } = AxisX;
    public int AxisYSel { get; set; } = AxisY;
    public bool PovMode { get; set; }
    public bool InvertX { get; set; }
    public bool InvertY { get; set; }
    public bool Configured => DeviceGuid != Guid.Empty;

    private IDirectInputDevice8? _js;
    private Guid _openGuid;
    private HiddenWindow? _win;

    public void LoadFrom(AppSettings s)
    {
        // An unparsable or missing GUID string leaves the TDC unconfigured instead of throwing.
        DeviceGuid = Guid.TryParse(s.TdcDeviceGuid, out var g) ? g : Guid.Empty;
        // Stored selectors outside X..S1 are pulled to the nearest valid index rather than
        // rejected, so a corrupt setting still picks a real axis.
        AxisXSel = Math.Clamp(s.TdcAxisX, 0, AxisS1);
        AxisYSel = Math.Clamp(s.TdcAxisY, 0, AxisS1);
        PovMode = s.TdcPovMode;
        InvertX = s.TdcInvertX;
        InvertY = s.TdcInvertY;
    }

    /// <summary>Returns (ok, x, y), each in -1..1. In POV mode x/y come from the stick's
    /// direction rather than 2-axis travel (menus drive a 2-axis display off a view-hat).</summary>
    public (bool ok, float x, float y) Poll()
    {
        if (!Configured) return (false, 0, 0);
        var (ok, axes, pov, _) = PollRaw();
        if (!ok) return (false, 0, 0);

        float x, y;
        if (PovMode)
        {
            // The hat reports a negative value when released; that returns ok with a neutral 0,0
            // so the cursor stops instead of the device reading as lost.
            if (pov < 0) return (true, 0, 0);               // centred (released) ⇒ neutral
            // POV values are hundredths of a degree, clockwise from north, so 9000 becomes 90° →
            // x=1, y=0 (right) and 0 becomes x=0, y=1 (up).
            double rad = pov / 100.0 * Math.PI / 180.0;     // clockwise from north
            x = (float)Math.Sin(rad);
            y = (float)Math.Cos(rad);
        }
        else
        {
            // Clamped again because the setters accept any int; without it an out-of-range
            // selector would index past the 8-entry axis array.
            x = axes[Math.Clamp(AxisXSel, AxisX, AxisS1)];
            y = axes[Math.Clamp(AxisYSel, AxisX, AxisS1)];
        }
        // Inversion is applied after both modes, so it also flips hat directions.
        if (InvertX) x = -x;
        if (InvertY) y = -y;
        return (true, x, y);
    }

    /// <summary>Raw state of one button index on the configured device — used to capture the
    /// pin-pull that mashes a countermeasures pattern (see Bridge.PollCmButton).</summary>
    public bool ReadButton(int button)
    {
        // A negative index means no button is bound; the length check also covers backends
        // reporting no buttons, such as the XInput path.
        if (button < 0) return false;
        var (ok, _, _, b) = PollRaw();
        return ok && button < b.Length && b[button];
    }

    /// <summary>True while the virtual key is physically held (GetAsyncKeyState high bit).
    /// System-wide, not foreground-only: pilots keep the sim focused while binding DTC.</summary>
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    /// <summary>
    /// Zero is treated as "unbound" so an empty binding never reads as held.
    /// </summary>
    public static bool KeyDown(int vk) => vk != 0 && (GetAsyncKeyState(vk) & 0x8000) != 0;

    // ---- DTC key chord ----
    // A "key + modifiers" hotkey isn't expressible as a bare VK alone (holding Ctrl for a plain
    // letter would trip it), so a chord = base key + a modifier bitmask evaluated against the
    // modifier state at POLL time. Modifier keys themselves are never a valid base key.
    public const int ModCtrl = 1, ModShift = 2, ModAlt = 4;
    private const int VkShift = 0x10, VkCtrl = 0x11, VkAlt = 0x12;

    /// <summary>True for any Shift/Ctrl/Alt variant (VK_SHIFT/CONTROL/MENU + L/R) — these are
    /// ignored when sampling the base of a chord.</summary>
    public static bool IsModifierVk(int vk) =>
        vk is VkShift or VkCtrl or VkAlt || (vk >= 0xA0 && vk <= 0xA5);

    /// <summary>Pure chord match (unit-testable, no GetAsyncKeyState): the base <paramref name="key"/>
    /// is down AND the held modifiers are <b>exactly</b> the requested bitmask. So plain <c>J</c> does
    /// not fire when Ctrl/Shift/Alt happen to be held, and conversely a chord only fires with exactly
    /// its modifiers — not with an extra one also held. (<paramref name="baseDown"/> = base vk pressed.)</summary>
    public static bool MatchesChord(bool baseDown, bool ctrl, bool shift, bool alt, int key, int mods)
    {
        // The three comparisons must all match, so extra modifiers held beyond the mask make the
        // chord fail.
        if (key == 0 || !baseDown) return false;
        return ctrl == ((mods & ModCtrl) != 0) && shift == ((mods & ModShift) != 0)
            && alt == ((mods & ModAlt) != 0);
    }

    /// <summary>True while chord (<paramref name="vk"/> + held modifiers) is physically down —
    /// against the currently held Ctrl/Shift/Alt. (Whether the *current* modifier set is "allowed" is decided
    /// separately by the settings layer's gate guard, not here.)</summary>
    public static bool KeyChordDown(int vk, int mods)
    {
        if (vk == 0) return false;
        return MatchesChord(KeyDown(vk), KeyDown(VkCtrl), KeyDown(VkShift), KeyDown(VkAlt), vk, mods);
    }

    /// <summary>Bitmask of currently-held Ctrl/Shift/Alt.</summary>
    public static int CurrentMods()
    {
        // Bits line up with ModCtrl/ModShift/ModAlt, so the result can be stored directly as a
        // chord's mods.
        int m = 0;
        if (KeyDown(VkCtrl)) m |= ModCtrl;
        if (KeyDown(VkShift)) m |= ModShift;
        if (KeyDown(VkAlt)) m |= ModAlt;
        return m;
    }

    /// <summary>Human name for a chord: <c>"Ctrl+Alt+D"</c>, <c>"Shift+J"</c>, or just the key name.</summary>
    public static string ChordName(int vk, int mods)
    {
        string p = "";
        if ((mods & ModCtrl) != 0) p += "Ctrl+";
        if ((mods & ModShift) != 0) p += "Shift+";
        if ((mods & ModAlt) != 0) p += "Alt+";
        // The key name comes from the Keys enum; an unnamed code prints as its number.
        return p + ((System.Windows.Forms.Keys)vk);
    }

    public (bool ok, float[] axes, int pov, bool[] buttons) PollRaw()
    {
        // XInput devices are identified by a synthetic GUID and never go through DirectInput; they
        // report no hat (-1) and no buttons.
        if (XInputBackend.TryGetIndex(DeviceGuid, out int xi))
        {
            // Read our own slot — real tick, not DInput's 16 ms-stale buffer.
            return XInputBackend.TryRead(xi, out var raw)
                ? (true, raw, -1, NoButtons)
                : (false, Zero8, -1, NoButtons);
        }
        // On failure the zero axes and empty buttons are shared static arrays, so callers must not
        // write into them.
        if (!TryGetState(out var s)) return (false, Zero8, -1, NoButtons!);
        // Order must match the AxisX..AxisS1 constants, since selectors index this array directly;
        // missing sliders read as 0.
        var axes = new[] { N(s!.X), N(s.Y), N(s.Z), N(s.RotationX), N(s.RotationY), N(s.RotationZ),
                           s.Sliders.Length > 0 ? N(s.Sliders[0]) : 0, s.Sliders.Length > 1 ? N(s.Sliders[1]) : 0 };
        int pov = s.PointOfViewControllers.Length > 0 ? s.PointOfViewControllers[0] : -1;
        return (true, axes, pov, s.Buttons);
    }

    private bool TryGetState(out JoystickState? state)
    {
        state = null;
        if (!EnsureDevice() || _js == null) return false;
        // Any read error drops the device so the next poll re-creates and re-acquires it,
        // recovering from unplug/replug.
        try { _js.Poll(); state = _js.GetCurrentJoystickState(); return true; }
        catch { DisposeDevice(); return false; }
    }

    /// <summary>(Re)acquire the device.</summary>
    private bool EnsureDevice()
    {
        if (DeviceGuid == Guid.Empty) return false;
        // Reuse the open device only if it is still the configured one; changing DeviceGuid forces
        // a reopen.
        if (_js != null && _openGuid == DeviceGuid) return true;
        DisposeDevice();
        IDirectInputDevice8? d = null;
        try
        {
            d = s_dinput.CreateDevice(DeviceGuid);
            // Plain Layout (RawJoystickState), NOT Extended/ExtendedJoystickState. Extended reports
            // POV as a synthesized Rz axis + dwPOV=-1, dropping pure diagonals ("5" stuck, "4" dead);
            // Raw keeps real dwPOV direction buckets. Axes P1.1/S1.1 are already signed -32768..32767.
            d.SetDataFormat<RawJoystickState>();
            // Explicit (not Extended) format ⇒ ranges NOT auto-set ⇒ default 0..65535 on half
            // the axes. Set every axis signed -1000..1000 (±32768 over 1000 = exact ±1 endpoints).
            foreach (var o in d.GetObjects(DeviceObjectTypeFlags.Axis))
                d.GetObjectPropertiesById(o.ObjectId).Range = new InputRange(-1000, 1000);
            // Background + NonExclusive lets the stick be read while the sim has focus and without
            // locking other apps out of it.
            d.SetCooperativeLevel(WindowHandle, CooperativeLevel.Background | CooperativeLevel.NonExclusive);
            d.Acquire();
            // Only recorded after Acquire succeeds, so a half-initialised device is never kept.
            _js = d; _openGuid = DeviceGuid;
            return true;
        }
        // A device created before the failure is released too; _js is set only on success.
        catch { d?.Dispose(); DisposeDevice(); return false; }
    }

    /// <summary>
    /// Converts the -1000..1000 range set in EnsureDevice to -1..1; the clamp guards devices that
    /// overshoot it.
    /// </summary>
    private static float N(int raw) => Math.Clamp(raw / 1000f, -1f, 1f);

    /// <summary>
    /// The window is created lazily on first acquire and reused for every later device.
    /// </summary>
    private nint WindowHandle => (_win ??= new HiddenWindow()).Handle;
    private void DisposeDevice()
    {
        // Unacquire can throw on an already-lost device; it is ignored so Dispose and the null
        // reset still run.
        try { _js?.Unacquire(); } catch { }
        _js?.Dispose(); _js = null; _openGuid = Guid.Empty;
    }
    public void Dispose()
    {
        DisposeDevice();
        // Mono's X11 driver destroys only windows owned by a Control and throws
        // InvalidCastException for this bare NativeWindow; there the unmapped window stays until exit.
        try { _win?.DestroyHandle(); } catch (InvalidCastException) { }
        _win = null;
    }

    /// <summary>Minimal window so DirectInput has a hwnd for non-exclusive bg mode.</summary>
    private sealed class HiddenWindow : System.Windows.Forms.NativeWindow
    {
        /// <summary>
        /// Placed off-screen at 1×1 so it never shows; it exists only to provide a handle.
        /// </summary>
        public HiddenWindow() => CreateHandle(new System.Windows.Forms.CreateParams
        { Caption = "WDL_TDC", X = -2000, Y = -2000, Width = 1, Height = 1 });
    }

    // ---- device enumeration (for the UI picker) ----
    public readonly record struct JoyDevice(Guid Guid, string ProductName, int AxisCount, bool HasPov);

    public static List<JoyDevice> Enumerate()
    {
        var list = new List<JoyDevice>();
        foreach (var inst in s_dinput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly))
        {
            try
            {
                using var d = s_dinput.CreateDevice(inst.InstanceGuid);
                // Only capabilities are read here; the device is disposed right away and never
                // acquired.
                d.SetDataFormat<RawJoystickState>();   // same Raw-vs-Extended POV story as Acquire()
                var caps = d.Capabilities;
                list.Add(new JoyDevice(inst.InstanceGuid, inst.ProductName, caps.AxeCount, caps.PovCount > 0));
            }
            catch { /* skip unreadable device, keep enumerating */ }
        }
        // DInput won't surface Xbox pads (XInputUsersOnly filtering), so list connected XInput
        // slots separately. The synthetic guid does not correspond to any registry device.
        foreach (var i in XInputBackend.EnumerateConnected())
            list.Add(new JoyDevice(XInputBackend.Guid(i), $"Gamepad (XInput) #{i + 1}", 6, false));
        return list;
    }

    // Single process-wide DirectInput. Per-instance creation (each call + test rebuild) piles up COM
    // objects that are unreleased & GC-timing dependent.
    private static readonly IDirectInput8 s_dinput = DInput.DirectInput8Create();
    /// <summary>
    /// Shared fallback axes used on every failed read, so no array is allocated per poll.
    /// </summary>
    private static readonly float[] Zero8 = new float[8];
    private static readonly bool[] NoButtons = Array.Empty<bool>();

    /// <summary>Display name for an axis selector.</summary>
    public static string AxisName(int sel) => sel switch
    {
        AxisX => "X", AxisY => "Y", AxisZ => "Z", AxisRx => "Rx", AxisRy => "Ry",
        AxisRz => "Rz", AxisS0 => "S0", AxisS1 => "S1", _ => "?"
    };
}
