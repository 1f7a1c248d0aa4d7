// Stand-in for the DirectInput device API (Vortice.DirectInput) used by the app here on Linux:
// the entry point, the DirectInput object and the enums and small types the app passes or reads.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Vortice.DirectInput;

/// <summary>Creates the DirectInput object.</summary>
public static class DInput
{
    public static IDirectInput8 DirectInput8Create() => new();
}

/// <summary>The DirectInput object: lists attached devices and opens them by instance GUID.</summary>
public sealed class IDirectInput8
{
    internal IDirectInput8() { }

    /// <summary>Every device line in the file; all of them are game controllers and attached.</summary>
    public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags)
    {
        var list = new List<DeviceInstance>();
        foreach (var d in DeviceLine.ReadAll())
            list.Add(new DeviceInstance(d.Guid, d.ProductName));
        return list;
    }

    /// <summary>Opens a device; one not in the file fails as DIERR_DEVICENOTREG.</summary>
    public IDirectInputDevice8 CreateDevice(Guid instanceGuid)
    {
        if (DeviceLine.Find(instanceGuid) is null)
            throw new COMException("Device not registered (DIERR_DEVICENOTREG).", unchecked((int)0x80040154));
        return new IDirectInputDevice8(instanceGuid);
    }
}

/// <summary>One enumerated device.</summary>
public sealed class DeviceInstance
{
    internal DeviceInstance(Guid instanceGuid, string productName) { InstanceGuid = instanceGuid; ProductName = productName; }
    public Guid InstanceGuid { get; }
    public string ProductName { get; }
}

/// <summary>Device capabilities the app reads.</summary>
public sealed class Capabilities
{
    internal Capabilities(int axeCount, int povCount) { AxeCount = axeCount; PovCount = povCount; }
    public int AxeCount { get; }
    public int PovCount { get; }
}

/// <summary>One object (axis) of a device.</summary>
public sealed class DeviceObjectInstance
{
    internal DeviceObjectInstance(int objectId) => ObjectId = objectId;
    public int ObjectId { get; }
}

/// <summary>An axis range, as set through <see cref="ObjectProperties.Range"/>.</summary>
public readonly struct InputRange
{
    public InputRange(int minimum, int maximum) { Minimum = minimum; Maximum = maximum; }
    public int Minimum { get; }
    public int Maximum { get; }
}

public enum DeviceClass { GameControl = 4 }

[Flags]
public enum DeviceEnumerationFlags { AttachedOnly = 1 }

[Flags]
public enum DeviceObjectTypeFlags { Axis = 3 }

[Flags]
public enum CooperativeLevel { NonExclusive = 2, Background = 8 }
