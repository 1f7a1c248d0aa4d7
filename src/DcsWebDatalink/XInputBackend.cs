using System.Runtime.InteropServices;

namespace DcsWebDatalink;

/// <summary>
/// Xbox-style pads read through XInput (<c>xinput1_4.dll</c>), which DirectInput does not list.
/// Each of the four slots has a fixed synthetic GUID so a pad can be chosen and stored like a
/// DirectInput device.
/// </summary>
public static class XInputBackend
{
    private const int SlotCount = 4;

    /// <summary>
    /// Synthetic GUID of slot 0; the slot index goes in the last byte. It names no registry
    /// device, so it never collides with a DirectInput instance GUID.
    /// </summary>
    private static readonly byte[] GuidBytes = global::System.Guid.Parse("5849494e-5055-5442-6163-6b656e640000").ToByteArray();

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint PacketNumber;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    [DllImport("xinput1_4.dll")]
    private static extern uint XInputGetState(uint userIndex, out XInputState state);

    /// <summary>Slots 0–3 whose pad answers now.</summary>
    public static List<int> EnumerateConnected()
    {
        var list = new List<int>();
        for (int i = 0; i < SlotCount; i++)
            if (TryGetState(i, out _)) list.Add(i);
        return list;
    }

    /// <summary>The fixed synthetic GUID for <paramref name="slot"/>.</summary>
    public static Guid Guid(int slot)
    {
        var b = (byte[])GuidBytes.Clone();
        b[15] = (byte)slot;
        return new Guid(b);
    }

    /// <summary>True when <paramref name="guid"/> is one of the slot GUIDs; no pad is queried.</summary>
    public static bool TryGetIndex(Guid guid, out int slot)
    {
        for (slot = 0; slot < SlotCount; slot++)
            if (Guid(slot) == guid) return true;
        slot = -1;
        return false;
    }

    /// <summary>
    /// Reads the pad in <paramref name="slot"/> as eight axes in TdcInput's order: X/Y left stick,
    /// Z left trigger, Rx/Ry right stick, Rz right trigger, S0/S1 zero. Sticks keep XInput's sign
    /// (up is positive); triggers run -1 released to 1 fully pressed. False when no pad answers.
    /// </summary>
    public static bool TryRead(int slot, out float[] axes)
    {
        axes = new float[8];
        if (!TryGetState(slot, out var s)) return false;
        axes[0] = Stick(s.ThumbLX);
        axes[1] = Stick(s.ThumbLY);
        axes[2] = Trigger(s.LeftTrigger);
        axes[3] = Stick(s.ThumbRX);
        axes[4] = Stick(s.ThumbRY);
        axes[5] = Trigger(s.RightTrigger);
        return true;
    }

    /// <summary>
    /// One slot's state; a missing XInput library counts as no pad, so the DirectInput path and
    /// the device list keep working without it.
    /// </summary>
    private static bool TryGetState(int slot, out XInputState state)
    {
        state = default;
        if (slot < 0 || slot >= SlotCount) return false;
        try { return XInputGetState((uint)slot, out state) == 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    private static float Stick(short v) => Math.Max(-1f, v / 32767f);
    private static float Trigger(byte v) => v / 255f * 2f - 1f;
}
