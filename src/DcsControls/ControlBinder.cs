using System;
using System.Windows.Forms;

namespace DcsControls;

/// <summary>
/// The modifier-button row of a binding card: an optional second button on the same device that
/// must be held with the bound one (a DCS "reformer"). Only device binds use it, so the row is
/// enabled only while the card has a device selected.
/// </summary>
public sealed class ControlBinder
{
    private readonly Func<Guid> selectedGuid;
    private readonly Action changed;

    private readonly Label modifierLabel = new() { Text = "Modifier:", AutoSize = true };
    private readonly Button setButton = new() { Text = "Set modifier", Width = 160 };
    private readonly Button clearButton = new() { Text = "Clear", Width = 100 };
    private int modifierButton = -1;
    private bool deviceSelected;
    private int captureTicks = -1;                    // capture timeout ticks
    private bool[]? buttonsHeld;                      // buttons already down when capture began
    private readonly DeviceService captureDevice = new();

    public ControlBinder(Func<Guid> selectedGuid, Action changed)
    {
        this.selectedGuid = selectedGuid;
        this.changed = changed;
        setButton.Click += (_, _) => BeginCapture();
        clearButton.Click += (_, _) => { EndCapture(); modifierButton = -1; changed(); };
        UpdateButtons();
    }

    /// <summary>
    /// Places the label at x and the two buttons after it, then moves y past the row.
    /// </summary>
    public void AddBindingRow(Control parent, int x, ref int y)
    {
        modifierLabel.Left = x; modifierLabel.Top = y + 3;
        setButton.Left = x + 58; setButton.Top = y;
        clearButton.Left = setButton.Right + 6; clearButton.Top = y;
        parent.Controls.Add(modifierLabel);
        parent.Controls.Add(setButton);
        parent.Controls.Add(clearButton);
        y += 30;
    }

    public void SetDeviceSelected(bool selected)
    {
        deviceSelected = selected;
        // Switching to Keyboard stops a running capture, since there is no device to read.
        if (!selected) EndCapture();
        UpdateButtons();
    }

    public void SetModifierButton(int button) => modifierButton = button;

    public int GetModifierButton() => modifierButton;

    public string ModifierSuffix() =>
        modifierButton >= 0 ? " + " + DeviceService.ButtonName(modifierButton) + " (modifier)" : "";

    /// <summary>
    /// Called from the form's 50 ms timer. While capturing, the first button pressed that was not
    /// already held at the start becomes the modifier; 100 ticks (about 5 s) without one end the
    /// capture and keep the old modifier.
    /// </summary>
    public void Tick()
    {
        if (captureTicks < 0) return;
        var (ok, _, _, btns) = captureDevice.Poll();
        if (ok)
        {
            for (var i = 0; i < btns.Length; i++)
            {
                var held = buttonsHeld != null && i < buttonsHeld.Length && buttonsHeld[i];
                if (btns[i] && !held) { modifierButton = i; EndCapture(); changed(); return; }
            }
        }
        if (--captureTicks < 0) EndCapture();
    }

    private void BeginCapture()
    {
        var guid = selectedGuid();
        if (guid == Guid.Empty) return;
        captureDevice.Open(guid);
        var (ok, _, _, btns) = captureDevice.Poll();
        // Cloned because Poll may hand back the same array each tick. On a failed poll nothing
        // counts as held.
        buttonsHeld = ok ? (bool[])btns.Clone() : Array.Empty<bool>();
        captureTicks = 100;
        setButton.Text = "Press the modifier button…";
        UpdateButtons();
    }

    private void EndCapture()
    {
        captureTicks = -1;
        buttonsHeld = null;
        setButton.Text = "Set modifier";
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        setButton.Enabled = deviceSelected && captureTicks < 0;
        clearButton.Enabled = deviceSelected;
    }
}
