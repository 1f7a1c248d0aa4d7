// Stand-in for the DirectInput device API (Vortice.DirectInput) used by the app here on Linux:
// an opened device, its axis ranges and the joystick state read from the DINPUT_DEVICES file.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Vortice.DirectInput;

/// <summary>
/// An opened device. Every poll re-reads the device file; once the device's line is gone,
/// <see cref="Poll"/>, <see cref="GetCurrentJoystickState"/>, <see cref="Acquire"/> and
/// <see cref="Capabilities"/> throw a <see cref="COMException"/> (DIERR_INPUTLOST), as a
/// lost device does.
/// </summary>
public sealed class IDirectInputDevice8 : IDisposable
{
    private const int AxisSlots = 8;
    private readonly Guid _guid;
    /// <summary>Per-axis ranges; an axis whose range was never set reports 0..65535.</summary>
    private readonly InputRange[] _ranges = new InputRange[AxisSlots];
    private bool _acquired;

    internal IDirectInputDevice8(Guid guid)
    {
        _guid = guid;
        for (int i = 0; i < AxisSlots; i++) _ranges[i] = new InputRange(0, 65535);
    }

    /// <summary>Only the raw joystick layout exists here, so the format needs no bookkeeping.</summary>
    public void SetDataFormat<T>() where T : struct { }

    public Capabilities Capabilities
    {
        get { var d = Current(); return new Capabilities(d.Axes.Length, d.Pov is null ? 0 : 1); }
    }

    /// <summary>The device's axes (ids 0..n-1 in X, Y, Z, Rx, Ry, Rz, S0, S1 order).</summary>
    public IList<DeviceObjectInstance> GetObjects(DeviceObjectTypeFlags flags)
    {
        var list = new List<DeviceObjectInstance>();
        if ((flags & DeviceObjectTypeFlags.Axis) != 0)
        {
            int count = Current().Axes.Length;
            for (int i = 0; i < count; i++) list.Add(new DeviceObjectInstance(i));
        }
        return list;
    }

    public ObjectProperties GetObjectPropertiesById(int objectId)
    {
        if (objectId < 0 || objectId >= AxisSlots)
            throw new COMException("No such object (DIERR_OBJECTNOTFOUND).", unchecked((int)0x80070002));
        return new ObjectProperties(_ranges, objectId);
    }

    /// <summary>The window handle is not used; Linux has no DirectInput window ownership.</summary>
    public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level) { }

    public void Acquire() { Current(); _acquired = true; }

    public void Unacquire() => _acquired = false;

    public void Poll() => Acquired();

    /// <summary>The file's values, axes mapped from -1000..1000 into each axis's range.</summary>
    public JoystickState GetCurrentJoystickState()
    {
        var d = Acquired();
        var a = new int[AxisSlots];
        for (int i = 0; i < d.Axes.Length; i++) a[i] = Scale(d.Axes[i], _ranges[i]);
        var s = new JoystickState
        {
            X = a[0], Y = a[1], Z = a[2], RotationX = a[3], RotationY = a[4], RotationZ = a[5],
        };
        s.Sliders[0] = a[6];
        s.Sliders[1] = a[7];
        if (d.Pov is int pov) s.PointOfViewControllers[0] = pov;
        Array.Copy(d.Buttons, s.Buttons, Math.Min(d.Buttons.Length, s.Buttons.Length));
        return s;
    }

    public void Dispose() => _acquired = false;

    /// <summary>The device's line for a read; fails as DIERR_NOTACQUIRED before <see cref="Acquire"/>.</summary>
    private DeviceLine Acquired()
    {
        if (!_acquired)
            throw new COMException("Device not acquired (DIERR_NOTACQUIRED).", unchecked((int)0x8007000C));
        return Current();
    }

    private DeviceLine Current()
    {
        var d = DeviceLine.Find(_guid)
            ?? throw new COMException("Device lost (DIERR_INPUTLOST).", unchecked((int)0x8007001E));
        return d;
    }

    /// <summary>Linear map of a file value (-1000..1000, clamped) into <paramref name="r"/>.</summary>
    private static int Scale(int v, InputRange r)
    {
        v = Math.Max(-1000, Math.Min(1000, v));
        return (int)Math.Round(r.Minimum + (v + 1000) * ((double)r.Maximum - r.Minimum) / 2000.0);
    }
}

/// <summary>Properties of one device object; setting <see cref="Range"/> changes how the device reports that axis.</summary>
public sealed class ObjectProperties
{
    private readonly InputRange[] _ranges;
    private readonly int _index;

    internal ObjectProperties(InputRange[] ranges, int index) { _ranges = ranges; _index = index; }

    public InputRange Range
    {
        get => _ranges[_index];
        set => _ranges[_index] = value;
    }
}

/// <summary>Marker for the plain (non-extended) joystick data format.</summary>
public struct RawJoystickState { }

/// <summary>
/// A joystick reading in the plain layout: six axes, two sliders, four hats (-1 when centred
/// or absent) and 128 buttons (false beyond those the device has).
/// </summary>
public sealed class JoystickState
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public int RotationX { get; set; }
    public int RotationY { get; set; }
    public int RotationZ { get; set; }
    public int[] Sliders { get; } = new int[2];
    public int[] PointOfViewControllers { get; } = { -1, -1, -1, -1 };
    public bool[] Buttons { get; } = new bool[128];
}
