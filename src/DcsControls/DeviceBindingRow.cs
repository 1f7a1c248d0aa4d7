using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DcsWebDatalink;
using DeviceInfo = DcsControls.DeviceService.DeviceInfo;

namespace DcsControls;

/// <summary>
/// One switch card of the Controls window, shaped like its HMD Center card: a device combo
/// (Keyboard first when allowed), a Bind button, a modifier-button row and the bound label. A
/// bind is either a device button or POV direction (device GUID + slot, optional modifier button)
/// or a keyboard key with Ctrl/Shift/Alt; capturing one clears the other.
/// </summary>
public sealed class DeviceBindingRow
{
    private readonly string title;
    private readonly string name;
    private readonly bool allowKeyboard;

    private readonly Panel card = new();
    private readonly ComboBox deviceCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly Button bindButton = new() { Width = 260 };
    private readonly Label boundLabel = new() { AutoSize = true, ForeColor = Color.FromArgb(31, 78, 121) };
    private readonly ControlBinder binder;
    private List<DeviceInfo> devices = new();
    private string boundGuid = "";
    private int boundButton = -1;
    private int boundKey;
    private int boundKeyMods;
    private int captureTicks = -1;
    private HashSet<int>? keysHeld;
    private bool[]? buttonsHeld;
    private int povAtStart = -1;
    private readonly DeviceService captureDevice = new();
    private Guid captureGuid;                         // device the running capture reads

    public DeviceBindingRow(string title, string name, bool allowKeyboard)
    {
        this.title = title;
        this.name = name;
        this.allowKeyboard = allowKeyboard;
        binder = new ControlBinder(() => SelectedGuid, UpdateLabel);
        bindButton.Text = BindText;
        bindButton.Click += (_, _) => BeginCapture();
        deviceCombo.SelectedIndexChanged += (_, _) => { binder.SetDeviceSelected(SelectedGuid != Guid.Empty); UpdateLabel(); };
        FillCombo();
        UpdateLabel();
    }

    /// <summary>Combo index of the first device: 1 after the Keyboard entry, else 0.</summary>
    private int FirstDeviceIndex => allowKeyboard ? 1 : 0;

    private bool IsKeyboardSelected => allowKeyboard && deviceCombo.SelectedIndex <= 0;

    private Guid SelectedGuid
    {
        get
        {
            // Keyboard, no selection and an index past the device list all give Guid.Empty.
            var i = deviceCombo.SelectedIndex - FirstDeviceIndex;
            return deviceCombo.SelectedIndex < 0 || i < 0 || i >= devices.Count ? Guid.Empty : devices[i].InstanceGuid;
        }
    }

    private string BindText => allowKeyboard ? $"Bind: press the {name} button/key" : $"Bind: press the {name} button";

    /// <summary>
    /// Places the card at (x, y) in parent and moves y below it. The card's controls sit on their
    /// own panel so SetRowVisible can show or hide them together.
    /// </summary>
    public void AddBindingRow(Control parent, int x, ref int y)
    {
        var cy = 0;
        card.Controls.Add(new Label { Text = "── " + title + " ──", AutoSize = true, Left = 0, Top = cy, ForeColor = Color.DimGray });
        cy += 24;
        card.Controls.Add(new Label { Text = "Device:", AutoSize = true, Left = 0, Top = cy + 3 });
        deviceCombo.Left = 138; deviceCombo.Top = cy;
        card.Controls.Add(deviceCombo);
        cy += 30;
        bindButton.Left = 138; bindButton.Top = cy;
        card.Controls.Add(bindButton);
        cy += 30;
        binder.AddBindingRow(card, 80, ref cy);
        boundLabel.Left = 0; boundLabel.Top = cy;
        card.Controls.Add(boundLabel);
        cy += 24;

        card.Left = x; card.Top = y;
        card.Width = 460; card.Height = cy;
        parent.Controls.Add(card);
        y += cy;
    }

    /// <summary>
    /// Refills the combo and selects the bound device; an absent device shows as the first entry
    /// while the stored GUID is kept.
    /// </summary>
    public void LoadDevices(List<DeviceInfo> list)
    {
        devices = new List<DeviceInfo>(list);
        FillCombo();
    }

    public void SetRowVisible(bool visible) => card.Visible = visible;

    /// <summary>Called from the form's 50 ms timer: runs this card's capture and its modifier row.</summary>
    public void Tick()
    {
        if (captureTicks >= 0) PollCapture();
        binder.Tick();
    }

    public void SetBoundGuid(string guid)
    {
        boundGuid = guid;
        SelectBoundDevice();
        UpdateLabel();
    }

    public string GetBoundGuid() => boundGuid;

    public void SetBoundKey(int button) { boundButton = button; UpdateLabel(); }

    public int GetBoundKey() => boundButton;

    public void SetBinderCode(int button) { binder.SetModifierButton(button); UpdateLabel(); }

    public int GetBinderCode() => binder.GetModifierButton();

    public void SetButtonCode(int vk) { boundKey = vk; UpdateLabel(); }

    public int GetButtonCode() => boundKey;

    public void SetModifierCode(int mods) { boundKeyMods = mods; UpdateLabel(); }

    public int GetModifierCode() => boundKeyMods;

    private void FillCombo()
    {
        deviceCombo.Items.Clear();
        if (allowKeyboard) deviceCombo.Items.Add("Keyboard");
        foreach (var d in devices) deviceCombo.Items.Add(d.Name);
        SelectBoundDevice();
    }

    private void SelectBoundDevice()
    {
        var i = devices.FindIndex(d => d.InstanceGuid.ToString() == boundGuid);
        if (i >= 0) deviceCombo.SelectedIndex = i + FirstDeviceIndex;
        else if (deviceCombo.Items.Count > 0) deviceCombo.SelectedIndex = 0;
    }

    private void UpdateLabel()
    {
        // Same rule as the HMD Center card: a device bind needs both a GUID and a slot, otherwise a
        // key is shown when one is set.
        if (!string.IsNullOrEmpty(boundGuid) && boundButton >= 0)
            boundLabel.Text = "Bound: " + DeviceService.ButtonName(boundButton) + binder.ModifierSuffix();
        else if (boundKey != 0)
            boundLabel.Text = "Bound: " + DeviceService.KeyName(boundKey, boundKeyMods);
        else
            boundLabel.Text = "Bound: (none)";
    }

    private void BeginCapture()
    {
        if (IsKeyboardSelected)
        {
            // Keys already down when the click arrives cannot become the bind.
            keysHeld = new HashSet<int>();
            for (var vk = 8; vk <= 254; vk++)
                if (TdcInput.KeyDown(vk)) keysHeld.Add(vk);
            buttonsHeld = null;
        }
        else
        {
            captureGuid = SelectedGuid;
            captureDevice.Open(captureGuid);
            var (ok, _, pov, btns) = captureDevice.Poll();
            // Cloned because Poll may hand back the same array each tick. The starting hat reading
            // keeps a hat already deflected from being taken as the press.
            buttonsHeld = ok ? (bool[])btns.Clone() : Array.Empty<bool>();
            povAtStart = ok ? pov : -1;
            keysHeld = null;
        }
        // 100 ticks × 50 ms ≈ 5 s before the capture gives up.
        captureTicks = 100;
        bindButton.Enabled = false;
        bindButton.Text = allowKeyboard ? $"Press the {name} button/key…" : $"Press the {name} button…";
    }

    private void EndCapture()
    {
        captureTicks = -1;
        keysHeld = null;
        buttonsHeld = null;
        bindButton.Enabled = true;
        bindButton.Text = BindText;
        UpdateLabel();
    }

    private void PollCapture()
    {
        if (keysHeld != null)
        {
            for (var vk = 8; vk <= 254; vk++)
            {
                // Modifier keys are never the bound key; they are read with it instead.
                if (DeviceService.IsModifierKey(vk)) continue;
                if (keysHeld.Contains(vk)) continue;
                if (TdcInput.KeyDown(vk)) { boundKey = vk; boundKeyMods = DeviceService.CurrentModifiers(); boundGuid = ""; boundButton = -1; EndCapture(); return; }
            }
        }
        else
        {
            var (ok, _, pov, btns) = captureDevice.Poll();
            if (ok)
            {
                for (var i = 0; i < btns.Length; i++)
                {
                    var held = buttonsHeld != null && i < buttonsHeld.Length && buttonsHeld[i];
                    if (btns[i] && !held) { BindDevice(i); return; }
                }
                for (var h = 0; h < 4; h++)
                {
                    // Each hat direction is its own slot, and one held from the start must be
                    // released and pushed again.
                    var slot = 1000 + h;
                    if (DeviceService.PovMatches(slot, pov) && !DeviceService.PovMatches(slot, povAtStart)) { BindDevice(slot); return; }
                }
            }
        }
        // On timeout the previous bind is left as it was.
        if (--captureTicks < 0) EndCapture();
    }

    private void BindDevice(int slot)
    {
        boundButton = slot;
        boundGuid = captureGuid.ToString();
        boundKey = 0;
        boundKeyMods = 0;
        EndCapture();
    }
}
