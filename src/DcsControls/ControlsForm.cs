/*
 * Builds a fixed-layout settings dialog that edits a shared AppSettings object. It covers the slew
 * source (two joystick axes, a POV hat, imported four-way buttons, or four keyboard keys), two
 * bindings owned by this app (HMD Center and Screenshot), and five switch rows. The constructor
 * lays everything out on a hidden content panel, loads settings against an empty device list, and
 * starts a 50 ms UI timer. On Load, a pool thread enumerates devices and OnDevicesLoaded marshals
 * back to refill the combos, reselect saved devices and reveal the panel. Key and button captures,
 * axis auto-detection and the live view are all tick countdowns driven by OnTick. OK writes every
 * control back through SaveSettings, while Import reads the simulator's own binding files, updates
 * the controls and saves at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.HookInstaller;
using DcsWebDatalink;
using DeviceInfo = DcsControls.DeviceService.DeviceInfo;

namespace DcsControls;

/// <summary>
/// Controls window: pick the TDC slew device and the two axes it reads (or four keyboard keys),
/// set deadzone, sensitivity and curve, bind HMD Center, Screenshot and the switch controls, and
/// live-watch the raw axis values.
/// </summary>
public sealed class ControlsForm : Form
{
    /// <summary>
    /// Number of axis entries offered in each axis combo; the clamps to 0..7, the eight-element
    /// arrays and the eight rows of the live view all assume this same count.
    /// </summary>
    private const int AxisCount = 8;

    /// <summary>
    /// Edited in place: LoadSettings reads it, SaveSettings writes it back and calls Save, and the
    /// TDC import also sets some mode flags on it directly.
    /// </summary>
    private readonly AppSettings settings;

    /// <summary>
    /// Win32 call whose high bit (0x8000) is set while the given virtual key is physically down;
    /// every key scan here tests only that bit.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    private readonly ComboBox deviceCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly ComboBox axisXCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly ComboBox axisYCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly CheckBox povCheck = new() { Text = "Use POV hat instead of axes", AutoSize = true };
    private readonly CheckBox invertXCheck = new() { Text = "Invert X", AutoSize = true };
    private readonly CheckBox invertYCheck = new() { Text = "Invert Y", AutoSize = true };
    /// <summary>
    /// This range matches the clamp in LoadSettings, and the value also sizes the deadzone ring in
    /// the live view as a fraction of half the cursor box.
    /// </summary>
    private readonly NumericUpDown deadzoneNum = new() { DecimalPlaces = 2, Increment = 0.01M, Minimum = 0M, Maximum = 0.5M, Width = 70 };
    private readonly NumericUpDown sensitivityNum = new() { DecimalPlaces = 1, Increment = 0.1M, Minimum = 0.1M, Maximum = 5M, Width = 70 };
    private readonly NumericUpDown curveNum = new() { DecimalPlaces = 1, Increment = 0.1M, Minimum = 1.0M, Maximum = 3M, Width = 70 };
    /// <summary>
    /// Invalidated on every 50 ms tick, so it uses the double-buffered subclass defined at the end
    /// of the class.
    /// </summary>
    private readonly DoubleBufferedPanel livePanel = new() { Width = 376, Height = 150, BackColor = Color.FromArgb(20, 20, 24) };
    private readonly Button detectButton = new() { Text = "Bind: move your TDC slew for 3 s", Width = 220 };
    private readonly Label statusLabel = new() { AutoSize = true, ForeColor = Color.FromArgb(31, 78, 121) };
    private readonly Label buttonModeLabel = new() { AutoSize = true, Visible = false, ForeColor = Color.FromArgb(31, 78, 121) };
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread; every tick count in this form is in units
    /// of this interval, and 100 ticks is about 5 s.
    /// </summary>
    private readonly System.Windows.Forms.Timer pollTimer = new() { Interval = 50 };

    // Keyboard mode: four key-capture buttons replace the slew entirely.
    private readonly Button upKeyButton = new() { Width = 180 };
    private readonly Button downKeyButton = new() { Width = 180 };
    private readonly Button leftKeyButton = new() { Width = 180 };
    private readonly Button rightKeyButton = new() { Width = 180 };
    /// <summary>
    /// Virtual-key codes for the four keyboard-slew directions; 0 means unbound and shows as
    /// "(click to bind)".
    /// </summary>
    private int keyUp;
    private int keyDown;
    private int keyLeft;
    private int keyRight;
    /// <summary>
    /// The value -1 means no key capture is running, and OnTick only calls PollKeyCapture when this
    /// is 0 or more.
    /// </summary>
    private int captureDirection = -1;                // direction being captured: 0..3
    /// <summary>
    /// Set to 100 by BeginKeyCapture and decremented on each tick that finds no new key, so an
    /// unanswered capture ends after about 5 s.
    /// </summary>
    private int captureTicks = -1;                    // capture timeout ticks
    private HashSet<int>? keysHeldAtCapture;          // VKs already down when capture began
    /// <summary>
    /// ApplyModeVisibility shows one list and hides the other; both lists occupy the same rows
    /// under the device combo.
    /// </summary>
    private readonly List<Control> slewControls = new();       // shown only in slew mode
    private readonly List<Control> keyboardControls = new();   // shown only in keyboard mode
    private readonly Label deviceNote = new() { AutoSize = true, ForeColor = Color.DimGray, Visible = false };

    // HMD Center card
    private readonly ComboBox centerDeviceCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly Button centerBindButton = new() { Text = "Bind: press the center button/key", Width = 260 };
    private readonly Label centerBoundLabel = new() { AutoSize = true, ForeColor = Color.FromArgb(31, 78, 121) };
    /// <summary>
    /// A separate DeviceService from slewDevice; BeginCenterCapture opens the chosen center device
    /// on it, and OnFormClosed disposes it.
    /// </summary>
    private readonly DeviceService centerDevice = new();
    /// <summary>
    /// Assigned in the constructor because it is given a lambda over SelectedCenterGuid and a
    /// label-refresh callback, both of which need the instance.
    /// </summary>
    private readonly ControlBinder centerBinder;
    /// <summary>
    /// A button binding is a non-empty device GUID plus centerButton &gt;= 0 (a button index, or
    /// 1000..1003 for a POV direction); a key binding is a non-zero centerKey plus its modifier
    /// mask. Each capture clears the other kind.
    /// </summary>
    private string centerDeviceGuid = "";
    private int centerButton = -1;
    private int centerKey;
    private int centerKeyMods;
    /// <summary>
    /// The value -1 means idle; BeginCenterCapture sets 100 and PollCenterCapture counts down to
    /// the timeout.
    /// </summary>
    private int centerCaptureTicks = -1;
    private HashSet<int>? centerKeysHeld;
    /// <summary>
    /// Button states at the start of the capture, so a button already held is not taken as the
    /// answer; null during keyboard capture.
    /// </summary>
    private bool[]? centerButtonsHeld;
    /// <summary>
    /// POV reading at capture start, or -1 when that poll failed; a hat direction already pressed
    /// then is not captured.
    /// </summary>
    private int centerPovAtStart = -1;

    // Screenshot card
    private readonly ComboBox shotDeviceCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly Button shotBindButton = new() { Text = "Bind: press the screenshot button/key", Width = 260 };
    private readonly Button shotClearButton = new() { Text = "Clear (off)", Width = 100 };
    private readonly Label shotBoundLabel = new() { AutoSize = true, ForeColor = Color.FromArgb(31, 78, 121) };
    /// <summary>
    /// Same fields and rules as the HMD Center card. An empty GUID together with shotKey 0 means
    /// the screenshot binding is off.
    /// </summary>
    private readonly DeviceService shotDevice = new();
    private readonly ControlBinder shotBinder;
    private string shotDeviceGuid = "";
    private int shotButton = -1;
    private int shotKey;
    private int shotKeyMods;
    private int shotCaptureTicks = -1;
    private HashSet<int>? shotKeysHeld;
    private bool[]? shotButtonsHeld;
    private int shotPovAtStart = -1;

    private readonly DeviceService slewDevice = new();
    /// <summary>
    /// While this is non-empty, IsKeyboardSelected is false even though the combo shows Keyboard at
    /// index 0.
    /// </summary>
    private Guid absentSlewGuid;                      // wanted slew device that is not attached; kept for saving
    /// <summary>
    /// Empty until background enumeration finishes. Combo index i+1 maps to devices[i], and index 0
    /// is always the Keyboard entry.
    /// </summary>
    private List<DeviceInfo> devices = new();
    private readonly ProgressBar loadingBar = new() { Style = ProgressBarStyle.Marquee, Width = 320, Height = 16 };
    private readonly Label loadingLabel = new() { AutoSize = false, Width = 320, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray, Text = "Loading devices — reading your joysticks…" };
    /// <summary>
    /// Holds every control except the loading overlay, and stays hidden until OnDevicesLoaded.
    /// </summary>
    private readonly Panel content = new() { Left = 0, Top = 0 };

    // Aircraft switch cards
    private readonly DeviceBindingRow visorRow = new("Helmet Visor", "visor", true);
    private readonly DeviceBindingRow undesignateRow = new("Undesignate (Boat Switch AFT)", "undesignate", true);
    private readonly DeviceBindingRow autoAcqFwdRow = new("Auto Acq Switch — FWD", "Auto Acq FWD", true);
    private readonly DeviceBindingRow autoAcqAftRow = new("Auto Acq Switch — AFT", "Auto Acq AFT", true);
    private readonly DeviceBindingRow autoAcqPressRow = new("Auto Acq Switch — PRESS", "Auto Acq PRESS", true);

    // Live view / axis detection
    private int detectTicks = -1;
    /// <summary>
    /// Per axis, the largest absolute change from the baseline seen during detection; the two
    /// largest become X and Y.
    /// </summary>
    private readonly float[] detectMotion = new float[8];
    /// <summary>
    /// When null, the next successful poll takes a copy as the reference; it is reset on device
    /// change and when detection starts.
    /// </summary>
    private float[]? detectBaseline;
    /// <summary>
    /// Last raw reading of all eight axes, drawn as bars by OnLivePaint.
    /// </summary>
    private float[] axisValues = new float[8];
    /// <summary>
    /// Selected axes after inversion only; deadzone, sensitivity and curve are edited here but not
    /// applied to the dot.
    /// </summary>
    private float cursorX;
    private float cursorY;
    /// <summary>
    /// Cleared at the start of every tick and set again only by a successful poll, so the live view
    /// shows its "not responding" message after any failed poll.
    /// </summary>
    private bool deviceResponding;
    private bool loading;

    public ControlsForm(AppSettings settings)
    {
        this.settings = settings;
        Text = "Controls";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(1000, 900);
        // The content panel is 1000 × 900, so scrolling keeps it reachable on smaller screens.
        AutoScroll = true;

        for (var i = 0; i < AxisCount; i++)
        {
            axisXCombo.Items.Add(DeviceService.AxisName(i));
            axisYCombo.Items.Add(DeviceService.AxisName(i));
        }

        var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 80 };
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 80 };
        var importButton = new Button { Text = "Import from DCS bindings", Width = 220 };

        content.Size = ClientSize;
        Controls.Add(content);

        // Running top of the next row; AddRow advances it by 30 and the direct placements by their
        // own amounts.
        var y = 12;
        AddRow(null, "Device:", deviceCombo, ref y);

        deviceNote.Left = 150; deviceNote.Top = y;
        content.Controls.Add(deviceNote);
        y += 20;

        var modeTop = y;   // slew and keyboard panels share the space below the device row
        AddRow(slewControls, "Axis X / Y:", axisXCombo, ref y);
        // AddRow has already moved y down by 30, so y - 30 is the X combo's row; left 230 sits
        // just past the X combo (150 + 70).
        axisYCombo.Left = 230; axisYCombo.Top = y - 30; content.Controls.Add(axisYCombo); slewControls.Add(axisYCombo);
        AddTo(slewControls, povCheck, 150, y); y += 26;
        AddTo(slewControls, invertXCheck, 150, y); AddTo(slewControls, invertYCheck, 240, y); y += 28;
        AddRow(slewControls, "Deadzone:", deadzoneNum, ref y);
        AddRow(slewControls, "Sensitivity:", sensitivityNum, ref y);
        AddRow(slewControls, "Curve (smooth):", curveNum, ref y);

        AddTo(slewControls, statusLabel, 12, y); y += 22;
        AddTo(slewControls, buttonModeLabel, 12, y); y += 22;
        // The caption lists the four button numbers saved by an earlier import; the label itself
        // is created hidden.
        if (settings.TdcButtonMode)
        {
            buttonModeLabel.Text = "Slew: 4-way buttons imported from DCS " +
                $"({settings.TdcBtnUp} / {settings.TdcBtnDown} / {settings.TdcBtnLeft} / {settings.TdcBtnRight})";
        }
        AddTo(slewControls, detectButton, 150, y);

        y += 30;
        livePanel.Left = 12; livePanel.Top = y;
        livePanel.Paint += OnLivePaint; content.Controls.Add(livePanel); slewControls.Add(livePanel);
        y += livePanel.Height + 6;

        // keyboard-mode panel: four key-capture buttons (same place as the slew panel)
        var afterSlew = y;
        y = modeTop;
        AddTo(keyboardControls, new Label { Text = "Click a direction, then press the key. Active only while DCS is focused and you're in an F-15E.", AutoSize = true, ForeColor = Color.DimGray }, 12, y);
        y += 26;
        AddRow(keyboardControls, "Up:", upKeyButton, ref y);
        AddRow(keyboardControls, "Down:", downKeyButton, ref y);
        AddRow(keyboardControls, "Left:", leftKeyButton, ref y);
        AddRow(keyboardControls, "Right:", rightKeyButton, ref y);
        y = afterSlew;

        // Created here rather than as field initializers, because C# field initializers cannot
        // refer to instance members such as these lambdas.
        centerBinder = new ControlBinder(() => SelectedCenterGuid, UpdateCenterLabel);
        shotBinder = new ControlBinder(() => SelectedShotGuid, UpdateShotLabel);

        AddToContent(new Label { Text = "── HMD Center ──", AutoSize = true, Left = 12, Top = y, ForeColor = Color.DimGray });
        y += 24;
        AddRow(null, "Center device:", centerDeviceCombo, ref y);
        Place(centerBindButton, 150, y); y += 30;

        // The binder adds its own controls at x 92 and moves y past them.
        centerBinder.AddBindingRow(content, 92, ref y);

        centerBoundLabel.Left = 12; centerBoundLabel.Top = y;
        content.Controls.Add(centerBoundLabel);
        y += 24;

        // ── screenshot card (same shape as the HMD one) ───────────────────
        AddToContent(new Label { Text = "── Screenshot ──", AutoSize = true, Left = 12, Top = y, ForeColor = Color.DimGray });
        y += 24;
        AddRow(null, "Screenshot device:", shotDeviceCombo, ref y);
        Place(shotBindButton, 150, y); y += 30;

        shotBinder.AddBindingRow(content, 92, ref y);

        Place(shotClearButton, 150, y); y += 30;
        shotBoundLabel.Left = 12; shotBoundLabel.Top = y;
        content.Controls.Add(shotBoundLabel);
        y += 24;

        // ── aircraft switch cards ──────────────────────────────────────────
        var rightY = 12;
        visorRow.AddBindingRow(content, 520, ref rightY);
        undesignateRow.AddBindingRow(content, 520, ref rightY);
        autoAcqFwdRow.AddBindingRow(content, 520, ref rightY);
        autoAcqAftRow.AddBindingRow(content, 520, ref rightY);
        autoAcqPressRow.AddBindingRow(content, 520, ref rightY);

        // Stays hidden until OnDevicesLoaded so no half-filled combos can be used.
        content.Visible = false;

        // ── loading overlay (shown while device enumeration runs in the background) ─
        loadingLabel.Left = (ClientSize.Width - loadingLabel.Width) / 2;
        loadingLabel.Top = ClientSize.Height / 2 - 24;
        loadingBar.Left = (ClientSize.Width - loadingBar.Width) / 2;
        loadingBar.Top = ClientSize.Height / 2;
        Controls.Add(loadingLabel);
        Controls.Add(loadingBar);

        // The rows are hidden as well and shown again in OnDevicesLoaded.
        foreach (var row in BindingRows()) row.SetRowVisible(false);

        // OK, Cancel and Import go below whichever column is taller, plus an 8 px gap.
        y = Math.Max(y, rightY) + 8;
        Place(importButton, 750, y);
        y += 34;
        okButton.Left = 800; okButton.Top = y;
        cancelButton.Left = 890; cancelButton.Top = y;
        content.Controls.Add(okButton); content.Controls.Add(cancelButton);
        AcceptButton = okButton; CancelButton = cancelButton;

        // Picking an entry by hand replaces a wanted device that is not attached.
        deviceCombo.SelectionChangeCommitted += (_, _) => absentSlewGuid = Guid.Empty;
        // SelectedIndexChanged fires for code and user changes alike. Keyboard opens Guid.Empty on
        // the slew device.
        deviceCombo.SelectedIndexChanged += (_, _) =>
        {
            ApplyModeVisibility();
            slewDevice.Open(SelectedSlewGuid);
            detectBaseline = null;                       // new device → new detection reference
        };
        detectButton.Click += (_, _) =>
        {
            detectTicks = 50; // 50 × 50 ms ≈ 2.5 s to move it
            Array.Clear(detectMotion);
            detectBaseline = null;
            // Re-enabled by OnTick when the countdown ends.
            detectButton.Enabled = false;
        };
        centerBindButton.Click += (_, _) => BeginCenterCapture();
        shotBindButton.Click += (_, _) => BeginShotCapture();
        // Clearing returns the card to its "off" state. Setting the combo to Keyboard also fires
        // its SelectedIndexChanged if the index changes.
        shotClearButton.Click += (_, _) =>
        {
            shotKey = 0; shotButton = -1; shotDeviceGuid = ""; shotKeyMods = 0;
            shotBinder.SetModifierButton(-1); shotDeviceCombo.SelectedIndex = 0; UpdateShotLabel();
        };
        // The binder is told whether a real device (index > 0) is picked rather than the keyboard.
        centerDeviceCombo.SelectedIndexChanged += (_, _) => { centerBinder.SetDeviceSelected(centerDeviceCombo.SelectedIndex > 0); UpdateCenterLabel(); };
        shotDeviceCombo.SelectedIndexChanged += (_, _) => { shotBinder.SetDeviceSelected(shotDeviceCombo.SelectedIndex > 0); UpdateShotLabel(); };
        importButton.Click += (_, _) => ImportFromDcs();
        upKeyButton.Click += (_, _) => BeginKeyCapture(0);
        downKeyButton.Click += (_, _) => BeginKeyCapture(1);
        leftKeyButton.Click += (_, _) => BeginKeyCapture(2);
        rightKeyButton.Click += (_, _) => BeginKeyCapture(3);
        // Click runs before the OK DialogResult closes the dialog; Cancel saves nothing here,
        // though an import has already saved.
        okButton.Click += (_, _) => SaveSettings();

        // With an empty list, the following LoadSettings finds no saved device, so a saved slew
        // GUID is kept as absentSlewGuid and the center and screenshot combos fall back to
        // Keyboard until the real list arrives.
        devices = new List<DeviceInfo>();

        RefreshDeviceCombos();
        LoadSettings();
        slewDevice.Open(SelectedSlewGuid);
        pollTimer.Tick += (_, _) => OnTick();
        pollTimer.Start();

        loading = true;
        // Started on Load, once the handle exists, so the finished list can always be marshalled
        // back.
        Load += (_, _) => Task.Run(LoadDevicesInBackground);
    }

    /// <summary>Populate all the controls once the device list has finished enumerating.</summary>
    private void OnDevicesLoaded(List<DeviceInfo> loaded)
    {
        // BeginInvoke can deliver this after the form has gone.
        if (IsDisposed) return;
        devices = loaded;
        loading = false;
        deviceNote.Visible = false;
        // Refilling clears each combo's items, which resets its selection, so every combo is
        // reselected below.
        RefreshDeviceCombos();
        // Same choice as LoadSettings: keyboard mode first, then the saved GUID, else the first
        // device.
        if (settings.TdcKeyboardMode)
        {
            deviceCombo.SelectedIndex = 0;   // keyboard
        }
        else if (Guid.TryParse(settings.TdcDeviceGuid, out var g) && g != Guid.Empty)
        {
            SelectSlewDevice(g);
        }
        else
        {
            // With no saved GUID and two devices, index 1 selects the first device; with none
            // attached, Keyboard stays.
            deviceCombo.SelectedIndex = devices.Count > 0 ? 1 : 0;
        }
        ApplyModeVisibility();
        // A saved device that is not attached gives index 0, while centerDeviceGuid keeps its
        // value, so the label still shows the button binding.
        centerDeviceCombo.SelectedIndex = string.IsNullOrEmpty(centerDeviceGuid) ? 0 : IndexOfDevice(centerDeviceGuid);
        shotDeviceCombo.SelectedIndex = string.IsNullOrEmpty(shotDeviceGuid) ? 0 : IndexOfDevice(shotDeviceGuid);
        loadingBar.Visible = false;
        loadingLabel.Visible = false;
        content.Visible = true;
        foreach (var row in BindingRows()) row.SetRowVisible(true);
    }

    private int IndexOfDevice(string want)
    {
        // Compares the GUID in its default string form with the saved text as an exact string. For
        // example, with devices [A, B] and want = B's string, FindIndex gives 1 and the method
        // returns 2.
        var i = devices.FindIndex(d => d.InstanceGuid.ToString() == want);
        return i < 0 ? 0 : i + 1;   // 0 is the Keyboard entry, devices start at 1
    }

    /// <summary>
    /// Every device combo and every switch row receives the same list, so combo indices agree
    /// across cards.
    /// </summary>
    private void RefreshDeviceCombos()
    {
        FillDeviceCombo(deviceCombo);
        FillDeviceCombo(centerDeviceCombo);
        FillDeviceCombo(shotDeviceCombo);
        foreach (var row in BindingRows()) row.LoadDevices(devices);
    }

    /// <summary>
    /// The five switch rows in a fixed order, used wherever all of them must be loaded, shown or
    /// ticked.
    /// </summary>
    private IEnumerable<DeviceBindingRow> BindingRows()
    {
        yield return visorRow;
        yield return undesignateRow;
        yield return autoAcqFwdRow;
        yield return autoAcqAftRow;
        yield return autoAcqPressRow;
    }

    /// <summary>
    /// Clearing the items resets the selection, so the combo always ends on Keyboard and the caller
    /// must reselect.
    /// </summary>
    private void FillDeviceCombo(ComboBox cb)
    {
        cb.Items.Clear();
        cb.Items.Add("Keyboard");
        foreach (var d in devices) cb.Items.Add(d.Name);
        if (cb.SelectedIndex < 0) cb.SelectedIndex = 0;
    }

    private void AddToContent(Control c) => content.Controls.Add(c);
    private void Place(Control c, int x, int yy) { c.Left = x; c.Top = yy; content.Controls.Add(c); }

    private void RescanDevices()
    {
        // Refilling puts the slew combo back on Keyboard, so its device is wanted again.
        var slew = WantedSlewGuid;
        // Unlike the initial load, this runs synchronously on the UI thread and blocks until
        // enumeration returns.
        devices = DeviceService.EnumerateDevices();
        RefreshDeviceCombos();
        if (slew != Guid.Empty) SelectSlewDevice(slew);
    }

    private Guid SelectedCenterGuid
    {
        get
        {
            int idx = centerDeviceCombo.SelectedIndex;
            // Keyboard (0), no selection (-1) or an index past the list gives Guid.Empty. For
            // example, index 3 with two devices gives Empty, and index 2 gives devices[1].
            return idx < 1 || idx - 1 >= devices.Count ? Guid.Empty : devices[idx - 1].InstanceGuid;
        }
    }

    /// <summary>
    /// Captures the next press on the selected center source, ignoring anything held when the
    /// capture starts.
    /// </summary>
    private void BeginCenterCapture()
    {
        if (centerDeviceCombo.SelectedIndex <= 0)
        {
            centerKeysHeld = new HashSet<int>();
            // The scan starts at 8 because virtual keys 1–7 are mouse buttons and unassigned
            // codes, so the click on the Bind button cannot be captured.
            for (var vk = 8; vk <= 254; vk++)
                if ((GetAsyncKeyState(vk) & 0x8000) != 0) centerKeysHeld.Add(vk);
            centerButtonsHeld = null;
        }
        else
        {
            // The device is opened here because it is polled only during capture, unlike the slew
            // device.
            centerDevice.Open(SelectedCenterGuid);
            var (ok, _, pov, btns) = centerDevice.Poll();
            // The snapshot is a copy, independent of the returned array. A failed poll gives an
            // empty array, so no button counts as held, and a start POV of -1.
            centerButtonsHeld = ok ? (bool[])btns.Clone() : Array.Empty<bool>();
            centerPovAtStart = ok ? pov : -1;
            centerKeysHeld = null;
        }
        // About 5 s at the 50 ms tick.
        centerCaptureTicks = 100;
        centerBindButton.Enabled = false;
        centerBindButton.Text = "Press the center button/key…";
    }

    /// <summary>
    /// Runs on both success and timeout. On timeout the binding fields are left untouched, so the
    /// previous binding stays.
    /// </summary>
    private void EndCenterCapture()
    {
        centerCaptureTicks = -1;
        centerKeysHeld = null;
        centerButtonsHeld = null;
        centerBindButton.Enabled = true;
        centerBindButton.Text = "Bind: press the center button/key";
        UpdateCenterLabel();
    }

    /// <summary>
    /// A button binding wins over a key when both are set; the binder supplies any modifier-button
    /// suffix.
    /// </summary>
    private void UpdateCenterLabel()
    {
        if (!string.IsNullOrEmpty(centerDeviceGuid) && centerButton >= 0)
            centerBoundLabel.Text = "Bound: " + DeviceService.ButtonName(centerButton) + centerBinder.ModifierSuffix();
        else if (centerKey != 0)
            centerBoundLabel.Text = "Bound: " + DeviceService.KeyName(centerKey, centerKeyMods);
        else
            centerBoundLabel.Text = "Bound: (none)";
    }

    /// <summary>
    /// Maps 0 up, 1 down, 2 left, and any other value right.
    /// </summary>
    private Button DirectionButton(int i) => i == 0 ? upKeyButton : i == 1 ? downKeyButton : i == 2 ? leftKeyButton : rightKeyButton;

    /// <summary>Start a keyboard capture for one direction; the next pressed key becomes it.</summary>
    private void BeginKeyCapture(int i)
    {
        if (captureDirection >= 0) UpdateKeyButtons();   // restore the other direction's caption first
        captureDirection = i;
        captureTicks = 100;
        // Keys held at the click are recorded so they must be released and pressed again to count.
        keysHeldAtCapture = KeysDown();
        DirectionButton(i).Text = "press a key…";
    }

    /// <summary>
    /// Restores all four captions, so the newly bound key shows at once.
    /// </summary>
    private void EndKeyCapture()
    {
        captureDirection = -1; captureTicks = -1; keysHeldAtCapture = null;
        UpdateKeyButtons();
    }

    private static string KeyText(int vk) => vk == 0 ? "(click to bind)" : DeviceService.KeyName(vk, 0);

    private void UpdateKeyButtons()
    {
        upKeyButton.Text = KeyText(keyUp);
        downKeyButton.Text = KeyText(keyDown);
        leftKeyButton.Text = KeyText(keyLeft);
        rightKeyButton.Text = KeyText(keyRight);
    }

    /// <summary>
    /// Virtual keys 8..254 currently down; starting at 8 skips the mouse buttons.
    /// </summary>
    private static HashSet<int> KeysDown()
    {
        var set = new HashSet<int>();
        for (var vk = 8; vk <= 254; vk++)
            if ((GetAsyncKeyState(vk) & 0x8000) != 0) set.Add(vk);
        return set;
    }

    private void PollKeyCapture()
    {
        // Single key, no modifier combos. Ignore keys already down when the capture began.
        for (var vk = 8; vk <= 254; vk++)
        {
            // Modifiers are skipped, so Shift or Ctrl alone can never be bound as a direction; if
            // several keys go down in one tick, the lowest code wins.
            if (DeviceService.IsModifierKey(vk)) continue;
            if (keysHeldAtCapture != null && keysHeldAtCapture.Contains(vk)) continue;
            if ((GetAsyncKeyState(vk) & 0x8000) != 0)
            {
                switch (captureDirection)
                {
                    case 0: keyUp = vk; break;
                    case 1: keyDown = vk; break;
                    case 2: keyLeft = vk; break;
                    case 3: keyRight = vk; break;
                }
                EndKeyCapture();
                return;
            }
        }
        // After 100 ticks with no new key the capture ends and the direction keeps its old key.
        if (--captureTicks < 0) EndKeyCapture();
    }

    /// <summary>
    /// Keyboard branch: the first new non-modifier key is stored with the modifier mask at that
    /// moment, so holding Ctrl then pressing F stores F plus Ctrl. Device branch: a new button or
    /// POV direction is stored with the device GUID.
    /// </summary>
    private void PollCenterCapture()
    {
        if (centerDeviceCombo.SelectedIndex <= 0)
        {
            for (var vk = 8; vk <= 254; vk++)
            {
                if (DeviceService.IsModifierKey(vk)) continue;
                if (centerKeysHeld == null || !centerKeysHeld.Contains(vk))
                {
                    // A key binding clears the device GUID and button, so UpdateCenterLabel shows
                    // the key.
                    if ((GetAsyncKeyState(vk) & 0x8000) != 0) { centerKey = vk; centerKeyMods = DeviceService.CurrentModifiers(); centerDeviceGuid = ""; centerButton = -1; EndCenterCapture(); return; }
                }
            }
        }
        else
        {
            var (ok, _, pov, btns) = centerDevice.Poll();
            if (ok)
            {
                // Buttons are checked before the hat; the lowest newly pressed button index wins.
                for (var i = 0; i < btns.Length; i++)
                {
                    // Ignore a button that is already held from before this capture began.
                    var held = centerButtonsHeld != null && i < centerButtonsHeld.Length && centerButtonsHeld[i];
                    if (btns[i] && !held) { centerButton = i; centerDeviceGuid = SelectedCenterGuid.ToString(); centerKey = 0; centerKeyMods = 0; EndCenterCapture(); return; }
                }
                // Directions are tried as slots 1000..1003; a slot counts only if it matches now
                // and did not match the POV reading at capture start.
                for (var h = 0; h < 4; h++)
                {
                    // POV hat: each direction is its own center input, captured independently.
                    var slot = 1000 + h;
                    if (DeviceService.PovMatches(slot, pov) && !DeviceService.PovMatches(slot, centerPovAtStart)) { centerButton = slot; centerDeviceGuid = SelectedCenterGuid.ToString(); centerKey = 0; centerKeyMods = 0; EndCenterCapture(); return; }
                }
            }
        }
        // A failed poll does not end the capture; it just uses up a tick toward the 100-tick
        // timeout.
        if (--centerCaptureTicks < 0) EndCenterCapture();
    }

    /// <summary>
    /// Same mapping as SelectedCenterGuid: Keyboard, no selection or an out-of-range index gives
    /// Guid.Empty.
    /// </summary>
    private Guid SelectedShotGuid => shotDeviceCombo.SelectedIndex < 1 || shotDeviceCombo.SelectedIndex - 1 >= devices.Count ? Guid.Empty : devices[shotDeviceCombo.SelectedIndex - 1].InstanceGuid;

    /// <summary>
    /// Same as the HMD Center capture, on the screenshot device and fields.
    /// </summary>
    private void BeginShotCapture()
    {
        if (shotDeviceCombo.SelectedIndex <= 0)
        {
            shotKeysHeld = new HashSet<int>();
            // Starts at 8 to skip mouse buttons, so the click on the Bind button is not captured.
            for (var vk = 8; vk <= 254; vk++) if ((GetAsyncKeyState(vk) & 0x8000) != 0) shotKeysHeld.Add(vk);
            shotButtonsHeld = null;
        }
        else
        {
            shotDevice.Open(SelectedShotGuid);
            var (ok, _, pov, btns) = shotDevice.Poll();
            // A copy of the button states, or an empty array when the poll fails, so nothing
            // counts as already held.
            shotButtonsHeld = ok ? (bool[])btns.Clone() : Array.Empty<bool>();
            shotPovAtStart = ok ? pov : -1;
            shotKeysHeld = null;
        }
        shotCaptureTicks = 100;
        shotBindButton.Enabled = false;
        shotBindButton.Text = "Press the screenshot button/key…";
    }

    /// <summary>
    /// Shared by success and timeout; a timeout leaves the existing screenshot binding as it was.
    /// </summary>
    private void EndShotCapture()
    {
        shotCaptureTicks = -1;
        shotKeysHeld = null;
        shotButtonsHeld = null;
        shotBindButton.Enabled = true;
        shotBindButton.Text = "Bind: press the screenshot button/key";
        UpdateShotLabel();
    }

    /// <summary>
    /// The none case says "off" because an unbound screenshot control is disabled rather than
    /// defaulted.
    /// </summary>
    private void UpdateShotLabel()
    {
        if (!string.IsNullOrEmpty(shotDeviceGuid) && shotButton >= 0)
            shotBoundLabel.Text = "Bound: " + DeviceService.ButtonName(shotButton) + shotBinder.ModifierSuffix();
        else if (shotKey != 0)
            shotBoundLabel.Text = "Bound: " + DeviceService.KeyName(shotKey, shotKeyMods);
        else
            shotBoundLabel.Text = "Bound: (none) — off";
    }

    /// <summary>
    /// Mirrors PollCenterCapture: a key stores its modifier mask and clears the device, while a
    /// device button or hat direction stores the GUID and clears the key.
    /// </summary>
    private void PollShotCapture()
    {
        if (shotDeviceCombo.SelectedIndex <= 0)
        {
            for (var vk = 8; vk <= 254; vk++)
            {
                if (DeviceService.IsModifierKey(vk)) continue;
                if (shotKeysHeld == null || !shotKeysHeld.Contains(vk))
                {
                    if ((GetAsyncKeyState(vk) & 0x8000) != 0) { shotKey = vk; shotKeyMods = DeviceService.CurrentModifiers(); shotDeviceGuid = ""; shotButton = -1; EndShotCapture(); return; }
                }
            }
        }
        else
        {
            var (ok, _, pov, btns) = shotDevice.Poll();
            if (ok)
            {
                for (var i = 0; i < btns.Length; i++)
                {
                    // Ignore a button already held from before this capture began.
                    var held = shotButtonsHeld != null && i < shotButtonsHeld.Length && shotButtonsHeld[i];
                    // The lowest newly pressed button index wins; held buttons from the snapshot
                    // are skipped.
                    if (btns[i] && !held) { shotButton = i; shotDeviceGuid = SelectedShotGuid.ToString(); shotKey = 0; shotKeyMods = 0; EndShotCapture(); return; }
                }
                for (var h = 0; h < 4; h++)
                {
                    // POV hat: each direction is its own screenshot key, captured independently.
                    var slot = 1000 + h;
                    // Slots 1000..1003 are the hat directions, taken only if not already matched
                    // at capture start.
                    if (DeviceService.PovMatches(slot, pov) && !DeviceService.PovMatches(slot, shotPovAtStart)) { shotButton = slot; shotDeviceGuid = SelectedShotGuid.ToString(); shotKey = 0; shotKeyMods = 0; EndShotCapture(); return; }
                }
            }
        }
        // After 100 ticks without input the capture ends unchanged.
        if (--shotCaptureTicks < 0) EndShotCapture();
    }

    /// <summary>
    /// For example, if the saved device is unplugged, the combo shows Keyboard but absentSlewGuid
    /// is set, so this is false, the slew panel stays visible and saving keeps the device.
    /// </summary>
    private bool IsKeyboardSelected => deviceCombo.SelectedIndex == 0 && absentSlewGuid == Guid.Empty;

    private Guid SelectedSlewGuid
    {
        get
        {
            int idx = deviceCombo.SelectedIndex;
            // Keyboard, no selection or an index past the list gives Guid.Empty; otherwise
            // devices[idx - 1].
            return idx < 1 || idx - 1 >= devices.Count ? Guid.Empty : devices[idx - 1].InstanceGuid;
        }
    }

    /// <summary>The slew device to keep: one that is wanted but not attached, else the selection.</summary>
    private Guid WantedSlewGuid => absentSlewGuid != Guid.Empty ? absentSlewGuid : SelectedSlewGuid;

    /// <summary>
    /// For example, if want is devices[2], the combo goes to index 3 and absentSlewGuid is cleared.
    /// </summary>
    private void SelectSlewDevice(Guid want)
    {
        var i = devices.FindIndex(d => d.InstanceGuid == want);
        if (i >= 0) deviceCombo.SelectedIndex = i + 1;
        // The combo cannot show a device that is not attached; it is kept so saving does not
        // erase it or switch the slew to the keyboard.
        absentSlewGuid = i < 0 ? want : Guid.Empty;
        // Called directly because, when the device is not found, SelectedIndex does not change and
        // its event does not fire.
        ApplyModeVisibility();
    }

    private void ApplyModeVisibility()
    {
        // Apply the keyboard/slew panel visibility whenever the device selection changes.
        var kb = IsKeyboardSelected;
        foreach (Control c in slewControls) c.Visible = !kb;
        foreach (Control c in keyboardControls) c.Visible = kb;
    }

    /// <summary>
    /// Called from the constructor while the device list is still empty, so device lookups fall
    /// back as described there; OnDevicesLoaded repeats the device selection once the real list
    /// exists.
    /// </summary>
    private void LoadSettings()
    {
        if (settings.TdcKeyboardMode) deviceCombo.SelectedIndex = 0;
        else if (Guid.TryParse(settings.TdcDeviceGuid, out var want) && want != Guid.Empty) SelectSlewDevice(want);
        else deviceCombo.SelectedIndex = devices.Count > 0 ? 1 : 0;
        // Saved indices are clamped because setting SelectedIndex outside the item range throws.
        axisXCombo.SelectedIndex = Math.Clamp(settings.TdcAxisX, 0, 7);
        axisYCombo.SelectedIndex = Math.Clamp(settings.TdcAxisY, 0, 7);
        povCheck.Checked = settings.TdcPovMode;
        invertXCheck.Checked = settings.TdcInvertX;
        invertYCheck.Checked = settings.TdcInvertY;
        // NumericUpDown.Value throws when set outside Minimum..Maximum, so each saved value is
        // clamped to its control's range first; for example, a saved deadzone of 0.8 loads as 0.5.
        deadzoneNum.Value = (decimal)Math.Clamp(settings.TdcDeadzone, 0.0, 0.5);
        sensitivityNum.Value = (decimal)Math.Clamp(settings.TdcSensitivity, 0.1, 5.0);
        curveNum.Value = (decimal)Math.Clamp(settings.TdcExpo, 1.0, 3.0);
        keyUp = settings.TdcKeyUp; keyDown = settings.TdcKeyDown; keyLeft = settings.TdcKeyLeft; keyRight = settings.TdcKeyRight;
        UpdateKeyButtons();
        ApplyModeVisibility();

        // HMD Center card
        centerDeviceGuid = settings.HmdCenterDeviceGuid ?? "";
        centerButton = settings.HmdCenterButton;
        centerKey = settings.HmdCenterKey;
        centerKeyMods = settings.HmdCenterKeyMods;
        centerBinder.SetModifierButton(settings.HmdCenterModButton);
        if (string.IsNullOrEmpty(centerDeviceGuid))
        {
            centerDeviceCombo.SelectedIndex = 0;
        }
        else
        {
            var i = devices.FindIndex(d => d.InstanceGuid.ToString() == centerDeviceGuid);
            centerDeviceCombo.SelectedIndex = i >= 0 ? i + 1 : 0;
        }
        centerBinder.SetDeviceSelected(centerDeviceCombo.SelectedIndex > 0);
        UpdateCenterLabel();

        // Screenshot card
        shotDeviceGuid = settings.ScreenshotDeviceGuid ?? "";
        shotButton = settings.ScreenshotButton;
        shotKey = settings.ScreenshotKey;
        shotKeyMods = settings.ScreenshotKeyMods;
        shotBinder.SetModifierButton(settings.ScreenshotModButton);
        if (string.IsNullOrEmpty(shotDeviceGuid))
        {
            shotDeviceCombo.SelectedIndex = 0;
        }
        else
        {
            var j = devices.FindIndex(d => d.InstanceGuid.ToString() == shotDeviceGuid);
            shotDeviceCombo.SelectedIndex = j >= 0 ? j + 1 : 0;
        }
        shotBinder.SetDeviceSelected(shotDeviceCombo.SelectedIndex > 0);
        UpdateShotLabel();

        visorRow.SetBoundGuid(settings.VisorDeviceGuid ?? "");
        visorRow.SetBoundKey(settings.VisorButton);
        visorRow.SetBinderCode(settings.VisorModButton);
        visorRow.SetButtonCode(settings.VisorKey);
        visorRow.SetModifierCode(settings.VisorKeyMods);

        undesignateRow.SetBoundGuid(settings.UndesigDeviceGuid ?? "");
        undesignateRow.SetBoundKey(settings.UndesigButton);
        undesignateRow.SetBinderCode(settings.UndesigModButton);
        undesignateRow.SetButtonCode(settings.UndesigKey);
        undesignateRow.SetModifierCode(settings.UndesigKeyMods);

        // The three Auto Acq rows get one shared device GUID, while each row keeps its own button,
        // modifier button, key and key modifiers.
        var zoomDev = settings.ZoomSwitchDeviceGuid ?? "";
        autoAcqFwdRow.SetBoundGuid(zoomDev);
        autoAcqFwdRow.SetBoundKey(settings.ZoomFwdButton);
        autoAcqAftRow.SetBoundGuid(zoomDev);
        autoAcqAftRow.SetBoundKey(settings.ZoomAftButton);
        autoAcqPressRow.SetBoundGuid(zoomDev);
        autoAcqPressRow.SetBoundKey(settings.ZoomPressButton);
        autoAcqFwdRow.SetBinderCode(settings.ZoomFwdModButton);
        autoAcqAftRow.SetBinderCode(settings.ZoomAftModButton);
        autoAcqPressRow.SetBinderCode(settings.ZoomPressModButton);
        autoAcqFwdRow.SetButtonCode(settings.ZoomFwdKey);
        autoAcqFwdRow.SetModifierCode(settings.ZoomFwdKeyMods);
        autoAcqAftRow.SetButtonCode(settings.ZoomAftKey);
        autoAcqAftRow.SetModifierCode(settings.ZoomAftKeyMods);
        autoAcqPressRow.SetButtonCode(settings.ZoomPressKey);
        autoAcqPressRow.SetModifierCode(settings.ZoomPressKeyMods);

        // The rows receive the device list after their bound values are set; it is empty here, and
        // RefreshDeviceCombos hands them the real list later.
        foreach (var row in BindingRows()) row.LoadDevices(devices);
    }

    private void SaveSettings()
    {
        // WantedSlewGuid keeps an unattached device from being erased; keyboard mode saves an
        // empty string.
        settings.TdcDeviceGuid = WantedSlewGuid == Guid.Empty ? "" : WantedSlewGuid.ToString();
        // With no selection, X falls back to axis 0 and Y to axis 1.
        settings.TdcAxisX = axisXCombo.SelectedIndex < 0 ? 0 : axisXCombo.SelectedIndex;
        settings.TdcAxisY = axisYCombo.SelectedIndex < 0 ? 1 : axisYCombo.SelectedIndex;
        settings.TdcPovMode = povCheck.Checked;
        settings.TdcInvertX = invertXCheck.Checked;
        settings.TdcInvertY = invertYCheck.Checked;
        settings.TdcDeadzone = (double)deadzoneNum.Value;
        settings.TdcSensitivity = (double)sensitivityNum.Value;
        settings.TdcExpo = (double)curveNum.Value;
        // Keyboard mode is saved from IsKeyboardSelected, so a wanted but absent device is saved
        // as device mode.
        var kb = IsKeyboardSelected;
        settings.TdcKeyboardMode = kb;
        settings.TdcKeyUp = keyUp; settings.TdcKeyDown = keyDown; settings.TdcKeyLeft = keyLeft; settings.TdcKeyRight = keyRight;
        if (kb) settings.TdcButtonMode = false;   // keyboard mode replaces the button slew

        settings.HmdCenterDeviceGuid = centerDeviceGuid;
        settings.HmdCenterButton = centerButton;
        settings.HmdCenterModButton = centerBinder.GetModifierButton();
        settings.HmdCenterKey = centerKey;
        settings.HmdCenterKeyMods = centerKeyMods;

        settings.ScreenshotDeviceGuid = shotDeviceGuid;
        settings.ScreenshotButton = shotButton;
        settings.ScreenshotModButton = shotBinder.GetModifierButton();
        settings.ScreenshotKey = shotKey;
        settings.ScreenshotKeyMods = shotKeyMods;

        settings.VisorDeviceGuid = visorRow.GetBoundGuid();
        settings.VisorButton = visorRow.GetBoundKey();
        settings.VisorModButton = visorRow.GetBinderCode();
        settings.VisorKey = visorRow.GetButtonCode();
        settings.VisorKeyMods = visorRow.GetModifierCode();

        settings.UndesigDeviceGuid = undesignateRow.GetBoundGuid();
        settings.UndesigButton = undesignateRow.GetBoundKey();
        settings.UndesigModButton = undesignateRow.GetBinderCode();
        settings.UndesigKey = undesignateRow.GetButtonCode();
        settings.UndesigKeyMods = undesignateRow.GetModifierCode();

        // The shared device is the first non-empty GUID among FWD, AFT and PRESS. For example, if
        // FWD is empty and AFT holds g, g is saved.
        settings.ZoomSwitchDeviceGuid = !string.IsNullOrEmpty(autoAcqFwdRow.GetBoundGuid()) ? autoAcqFwdRow.GetBoundGuid()
                                      : !string.IsNullOrEmpty(autoAcqAftRow.GetBoundGuid()) ? autoAcqAftRow.GetBoundGuid()
                                      : autoAcqPressRow.GetBoundGuid();
        settings.ZoomFwdButton = autoAcqFwdRow.GetBoundKey();
        settings.ZoomAftButton = autoAcqAftRow.GetBoundKey();
        settings.ZoomPressButton = autoAcqPressRow.GetBoundKey();
        settings.ZoomFwdModButton = autoAcqFwdRow.GetBinderCode();
        settings.ZoomAftModButton = autoAcqAftRow.GetBinderCode();
        settings.ZoomPressModButton = autoAcqPressRow.GetBinderCode();
        settings.ZoomFwdKey = autoAcqFwdRow.GetButtonCode();
        settings.ZoomFwdKeyMods = autoAcqFwdRow.GetModifierCode();
        settings.ZoomAftKey = autoAcqAftRow.GetButtonCode();
        settings.ZoomAftKeyMods = autoAcqAftRow.GetModifierCode();
        settings.ZoomPressKey = autoAcqPressRow.GetButtonCode();
        settings.ZoomPressKeyMods = autoAcqPressRow.GetModifierCode();
        // Persists everything written above; this is the only save path in the form besides the
        // one after an import.
        settings.Save();
    }

    /// <summary>
    /// The four imports run in order, and each sets nothingFound on a miss. SaveSettings then
    /// writes the whole form, so edits made before clicking Import are saved too, even if the
    /// dialog is later cancelled.
    /// </summary>
    private void ImportFromDcs()
    {
        // The readers receive only the GUIDs of attached devices.
        var guids = devices.Select(d => d.InstanceGuid).ToList();
        var nothingFound = false;
        var notes = new List<string>
        {
            ImportTdcSlew(guids, ref nothingFound),
            ImportAutoAcq(guids, ref nothingFound),
            ImportHelmetVisor(guids, ref nothingFound),
            ImportUndesignate(guids, ref nothingFound),
        };
        foreach (var row in BindingRows()) row.LoadDevices(devices);
        SaveSettings();

        var msg = "Imported from your DCS F-15E bindings:\n\n" + string.Join("\n", notes);
        if (nothingFound)
        {
            msg += "\n\n\"Nothing found\" means either the control is not bound in DCS (DCS only records " +
                   "binds you CHANGED, so a stock default leaves nothing to read), or its bind carries a " +
                   "modifier we cannot honour — \"LWin\" and \"JOY_BTN4_Modifier\" are skipped on purpose " +
                   "rather than guessed at. Bind it here by hand instead.";
        }
        msg += "\n\nHMD Center and Screenshot are this app's own controls, not DCS commands, so there is " +
               "nothing to import for them — set those with their own Bind buttons.";
        MessageBox.Show(this, msg, "Import from DCS bindings", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// With button 4 and modifier 7, this gives ButtonName(4) + " + " + ButtonName(7) + "
    /// (modifier)"; a null modifier gives the button name alone.
    /// </summary>
    private static string BindText(int button, int? modifier) => DeviceService.ButtonName(button) + (modifier is int m ? " + " + DeviceService.ButtonName(m) + " (modifier)" : "");

    /// <summary>
    /// Tries axes first, then four-way buttons, then keyboard keys; the first source found wins and
    /// the others are not applied.
    /// </summary>
    private string ImportTdcSlew(List<Guid> wanted, ref bool nothingFound)
    {
        if (ControlBindingReader.LoadTdcSlew(settings.DcsSavedGamesFolder, wanted) is { } axes)
        {
            settings.TdcButtonMode = false;
            settings.TdcKeyboardMode = false;
            buttonModeLabel.Visible = false;
            // A device missing from the list triggers a synchronous rescan; if it is still
            // missing, SelectSlewDevice records it as absent.
            if (devices.FindIndex(d => d.InstanceGuid == axes.DeviceGuid) < 0) RescanDevices();
            SelectSlewDevice(axes.DeviceGuid);
            axisXCombo.SelectedIndex = Math.Clamp(axes.AxisX, 0, 7);
            axisYCombo.SelectedIndex = Math.Clamp(axes.AxisY, 0, 7);
            // Reopened explicitly because, when the device was already selected, SelectedIndex
            // does not change and its handler does not reopen it.
            slewDevice.Open(SelectedSlewGuid);

            var u = DeviceService.AxisName(axes.AxisX) + " / " + DeviceService.AxisName(axes.AxisY);
            // The comparison checks whether the imported device really became the selection,
            // because SelectSlewDevice leaves the combo as it is when the GUID is not found.
            statusLabel.Text = SelectedSlewGuid == axes.DeviceGuid
                ? "Imported: axes " + u
                : "Imported axes " + u + " — device not currently attached";
            return "TDC slew — axes " + u;
        }

        if (ControlBindingReader.LoadTdcSwitch(settings.DcsSavedGamesFolder, wanted) is { } buttons)
        {
            // Button mode is written to settings directly; the device is selected like the axis
            // case.
            settings.TdcButtonMode = true;
            settings.TdcKeyboardMode = false;
            settings.TdcBtnUp = buttons.Up;
            settings.TdcBtnDown = buttons.Down;
            settings.TdcBtnLeft = buttons.Left;
            settings.TdcBtnRight = buttons.Right;
            if (devices.FindIndex(d => d.InstanceGuid == buttons.DeviceGuid) < 0) RescanDevices();
            SelectSlewDevice(buttons.DeviceGuid);
            buttonModeLabel.Text = $"Slew: 4-way buttons imported from DCS ({buttons.Up} / {buttons.Down} / {buttons.Left} / {buttons.Right})";
            buttonModeLabel.Visible = true;
            return $"TDC slew — 4-way buttons {buttons.Up} / {buttons.Down} / {buttons.Left} / {buttons.Right}";
        }

        if (ControlBindingReader.LoadKeyboardTdcSwitch(settings.DcsSavedGamesFolder) is { } kb)
        {
            // The simulator stores keyboard binds as DCS key names ("Num8", "A"), but capture and
            // matching here use Windows virtual keys. They are converted before being stored,
            // while the message shows the raw imported values.
            keyUp = DeviceService.DikToVk(kb.Up); keyDown = DeviceService.DikToVk(kb.Down); keyLeft = DeviceService.DikToVk(kb.Left); keyRight = DeviceService.DikToVk(kb.Right);   // DCS key name -> VK
            // Clears any absent device so IsKeyboardSelected becomes true; SaveSettings then turns
            // on keyboard mode and turns off button mode.
            absentSlewGuid = Guid.Empty;
            deviceCombo.SelectedIndex = 0;   // keyboard
            // Called directly because the combo may already be at index 0, in which case no change
            // event fires.
            ApplyModeVisibility();
            UpdateKeyButtons();
            return $"TDC slew — keyboard {kb.Up} / {kb.Down} / {kb.Left} / {kb.Right} " +
                   "(only while DCS is the active window)";
        }

        nothingFound = true;
        return "TDC slew — nothing found";
    }

    private string ImportAutoAcq(List<Guid> wanted, ref bool nothingFound)
    {
        // Reads one switch; a miss marks nothingFound and leaves the three rows unchanged.
        if (ControlBindingReader.LoadAutoAcquisition(settings.DcsSavedGamesFolder, wanted) is not { } az)
        {
            nothingFound = true;
            return "Auto Acq Switch — nothing found";
        }
        // Rescans when the imported device is not in the list, so the rows can show it after
        // LoadDevices in ImportFromDcs.
        if (devices.FindIndex(d => d.InstanceGuid == az.DeviceGuid) < 0) RescanDevices();

        var g = az.DeviceGuid.ToString();
        autoAcqFwdRow.SetBoundGuid(g); autoAcqFwdRow.SetBoundKey(az.FwdButton);
        autoAcqAftRow.SetBoundGuid(g); autoAcqAftRow.SetBoundKey(az.AftButton);
        autoAcqPressRow.SetBoundGuid(g); autoAcqPressRow.SetBoundKey(az.PressButton);
        // A null modifier is stored as -1.
        autoAcqFwdRow.SetBinderCode(az.FwdModifiers.Modifier ?? -1);
        autoAcqAftRow.SetBinderCode(az.AftModifiers.Modifier ?? -1);
        autoAcqPressRow.SetBinderCode(az.PressModifiers.Modifier ?? -1);
        // The values the rows save as key and key modifiers are reset to 0, so the imported
        // joystick binding replaces any keyboard binding on these rows.
        autoAcqPressRow.SetButtonCode(0);
        autoAcqAftRow.SetButtonCode(0);
        autoAcqFwdRow.SetButtonCode(0);
        autoAcqPressRow.SetModifierCode(0);
        autoAcqAftRow.SetModifierCode(0);
        autoAcqFwdRow.SetModifierCode(0);
        return $"Auto Acq Switch — FWD {BindText(az.FwdButton, az.FwdModifiers.Modifier)}, AFT {BindText(az.AftButton, az.AftModifiers.Modifier)}, PRESS {BindText(az.PressButton, az.PressModifiers.Modifier)}";
    }

    private string ImportHelmetVisor(List<Guid> wanted, ref bool nothingFound)
    {
        // Same pattern as the Auto Acq import, on the single visor row.
        if (ControlBindingReader.LoadHelmetVisor(settings.DcsSavedGamesFolder, wanted) is not { } visor)
        {
            nothingFound = true;
            return "Helmet Visor — nothing found";
        }
        if (devices.FindIndex(d => d.InstanceGuid == visor.DeviceGuid) < 0) RescanDevices();

        visorRow.SetBoundGuid(visor.DeviceGuid.ToString());
        visorRow.SetBoundKey(visor.Button);
        // A null modifier becomes -1, and the row's key code and key modifiers are reset to 0.
        visorRow.SetBinderCode(visor.Modifiers.Modifier ?? -1);
        visorRow.SetButtonCode(0);
        visorRow.SetModifierCode(0);
        return "Helmet Visor — " + BindText(visor.Button, visor.Modifiers.Modifier);
    }

    private string ImportUndesignate(List<Guid> wanted, ref bool nothingFound)
    {
        // Same pattern again, for the undesignate row.
        if (ControlBindingReader.LoadBoatSwitch(settings.DcsSavedGamesFolder, wanted) is not { } undesig)
        {
            nothingFound = true;
            return "Undesignate — nothing found";
        }
        if (devices.FindIndex(d => d.InstanceGuid == undesig.DeviceGuid) < 0) RescanDevices();

        undesignateRow.SetBoundGuid(undesig.DeviceGuid.ToString());
        undesignateRow.SetBoundKey(undesig.Button);
        undesignateRow.SetBinderCode(undesig.Modifiers.Modifier ?? -1);
        undesignateRow.SetButtonCode(0);
        undesignateRow.SetModifierCode(0);
        return "Undesignate — " + BindText(undesig.Button, undesig.Modifiers.Modifier);
    }

    /// <summary>
    /// Runs every 50 ms on the UI thread. Pending captures are polled first, then the binders and
    /// rows tick, then the slew device is read for the live view, detection and button test.
    /// </summary>
    private void OnTick()
    {
        if (centerCaptureTicks >= 0) PollCenterCapture();
        if (shotCaptureTicks >= 0) PollShotCapture();
        if (captureDirection >= 0) PollKeyCapture();   // key capture for the current direction
        centerBinder.Tick();
        shotBinder.Tick();
        foreach (var row in BindingRows()) row.Tick();
        deviceResponding = false;
        var (ok, v, _, btns) = slewDevice.Poll();
        if (ok)
        {
            deviceResponding = true;
            axisValues = v;
            var xi = axisXCombo.SelectedIndex;
            var yi = axisYCombo.SelectedIndex;
            // Guards against -1 before any axis is selected.
            var rax = xi >= 0 && xi < 8 ? v[xi] : 0f;
            if (invertXCheck.Checked) rax = -rax;
            var ras = yi >= 0 && yi < 8 ? v[yi] : 0f;
            if (invertYCheck.Checked) ras = -ras;
            cursorX = rax;
            cursorY = ras;

            if (detectTicks >= 0)
            {
                // The first successful poll of a detection run becomes the baseline, so motion is
                // measured from where the stick was at that moment.
                if (detectBaseline == null) detectBaseline = (float[])v.Clone();
                for (var i = 0; i < 8; i++) detectMotion[i] = Math.Max(detectMotion[i], Math.Abs(v[i] - detectBaseline[i]));
                // The countdown shows 3 s at 50 ticks (50 / 20 + 1), 2 s at 39 and 1 s at 19.
                detectButton.Text = $"Detecting… {detectTicks / 20 + 1}s — move slew";
                // Only successful polls count down, so detection pauses while the device does not
                // respond.
                if (--detectTicks < 0)
                {
                    // OrderByDescending is stable, so ties keep the lower axis first; if nothing
                    // moved, X becomes axis 0 and Y axis 1.
                    var top = Enumerable.Range(0, 8).OrderByDescending(i => detectMotion[i]).ToArray();
                    axisXCombo.SelectedIndex = top[0];
                    axisYCombo.SelectedIndex = top[1];
                    detectButton.Text = "Bind: move your TDC slew for 3 s";
                    detectButton.Enabled = true;
                }
            }
            // An import result stays on show until a button is pressed.
            if (!statusLabel.Text.StartsWith("Imported")) statusLabel.Text = "Button test: press any joystick button";
            // The text is reset each tick, so "Pressed" shows only while the button is held; the
            // lowest held index is shown 1-based, so index 0 appears as "Button 1".
            for (var i = 0; i < btns.Length; i++)
                if (btns[i]) { statusLabel.Text = $"Pressed: Button {i + 1}"; break; }
        }
        else if (!statusLabel.Text.StartsWith("Imported"))
        {
            statusLabel.Text = "Button test: press any joystick button";
        }
        // Repaints every tick so the bars and dot follow the latest reading.
        livePanel.Invalidate();
    }

    /// <summary>
    /// Draws eight axis bars on the left and a cursor box on the right; only axisValues, cursorX
    /// and cursorY from the last tick are used.
    /// </summary>
    private void OnLivePaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Color.FromArgb(20, 20, 24));
        if (!deviceResponding)
        {
            TextRenderer.DrawText(g, "Device not responding / none selected", Font, new Point(8, 8), Color.Orange);
            return;
        }
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Labels drawn here for the eight rows, one row per axis index.
        string[] names = { "X", "Y", "Z", "Rx", "Ry", "Rz", "S0", "S1" };
        const int ox = 6;
        const int barW = 140;
        const int barH = 10;
        const int rowH = 16;
        int topY = 4;
        using var pen = new Pen(Color.FromArgb(80, 80, 90));
        using var mid = new Pen(Color.FromArgb(120, 120, 130));
        for (var i = 0; i < 8; i++)
        {
            // Rows are 16 px apart, so row 7 starts at 116 and the legend below sits at 4 + 8 × 16
            // = 132.
            var ty = topY + i * rowH;
            var sel = i == axisXCombo.SelectedIndex;
            var sel2 = i == axisYCombo.SelectedIndex;
            var label = sel ? Color.DeepSkyBlue : (sel2 ? Color.LimeGreen : Color.Gainsboro);
            TextRenderer.DrawText(g, names[i], Font, new Point(ox, ty - 3), label);

            var left = ox + 22;
            g.DrawRectangle(pen, left, ty, barW, barH);
            var cx = left + barW / 2;   // centre line = value 0
            g.DrawLine(mid, cx, ty, cx, ty + barH);
            var raw = Math.Clamp(axisValues[i], -1f, 1f);
            // Half the bar minus one pixel is the full-scale length; for example, raw 0.5 gives
            // endX = cx + (int)(0.5 × 69) = cx + 34.
            var endX = cx + (int)(raw * (barW / 2 - 1));
            using var fill = new SolidBrush(sel || sel2 ? label : Color.SlateGray);
            // Min and Abs let negative values fill leftward from the centre line.
            g.FillRectangle(fill, Math.Min(cx, endX), ty + 1, Math.Abs(endX - cx), barH - 1);
        }
        TextRenderer.DrawText(g, "= cursor X", Font, new Point(ox, topY + 8 * rowH), Color.DeepSkyBlue);
        TextRenderer.DrawText(g, "= cursor Y", Font, new Point(ox + 90, topY + 8 * rowH), Color.LimeGreen);

        // Cursor box with the deadzone ring, top-right of the panel.
        const int boxX = 244, boxY = 8, boxSz = 120;
        // The box centre is (304, 68) and scale is 58 px per unit.
        var mx = boxX + boxSz / 2;
        var my = boxY + boxSz / 2;
        var scale = boxSz / 2 - 2;
        g.DrawRectangle(pen, boxX, boxY, boxSz, boxSz);
        g.DrawLine(mid, mx, boxY, mx, boxY + boxSz);
        g.DrawLine(mid, boxX, my, boxX + boxSz, my);
        // For example, a deadzone of 0.10 gives a 5 px ring; 0.01 gives 0 px, and the ring is
        // skipped.
        var drx = (int)((float)deadzoneNum.Value * scale);
        if (drx > 1)
        {
            using var dz = new Pen(Color.FromArgb(120, 120, 70));
            g.DrawEllipse(dz, mx - drx, my - drx, drx * 2, drx * 2);
        }
        var dotX = mx + (int)(cursorX * scale);
        // Screen y grows downward, so a positive cursorY is subtracted to draw the dot upward;
        // cursor (0.5, 0.5) lands at (333, 39).
        var dotY = my - (int)(cursorY * scale);
        using (var dot = new SolidBrush(Color.OrangeRed)) g.FillEllipse(dot, dotX - 4, dotY - 4, 8, 8);
        TextRenderer.DrawText(g, "slew (push up → dot up)", Font, new Point(boxX, boxY + boxSz + 2), Color.Gainsboro);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The timer is stopped first so no tick polls a device after it is disposed.
        pollTimer.Stop();
        pollTimer.Dispose();
        slewDevice.Dispose();
        centerDevice.Dispose();
        shotDevice.Dispose();
        base.OnFormClosed(e);
    }

    private void AddRow(List<Control>? group, string label, Control c, ref int yy)
    {
        // The label sits 3 px lower so its text lines up with the control beside it.
        var l = new Label { Text = label, AutoSize = true, Left = 12, Top = yy + 3 };
        AddToContent(l);
        c.Left = 150; c.Top = yy;
        content.Controls.Add(c);
        // A null group means the row is never hidden by ApplyModeVisibility.
        group?.Add(l);
        group?.Add(c);
        yy += 30;
    }

    /// <summary>
    /// Places one control without moving y; callers advance y themselves.
    /// </summary>
    private void AddTo(List<Control>? group, Control c, int x, int yy)
    {
        c.Left = x; c.Top = yy;
        content.Controls.Add(c);
        group?.Add(c);
    }

    private void LoadDevicesInBackground()
    {
        List<DeviceInfo> found;
        // A failed enumeration gives an empty list, so the form still opens with only the Keyboard
        // entry.
        try { found = DeviceService.EnumerateDevices(); }
        catch { found = new List<DeviceInfo>(); }
        try
        {
            // The results are marshalled back with BeginInvoke because enumeration runs on a pool
            // thread and every combo and list here belongs to the UI thread. When the form is
            // already closed, the list is dropped.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => OnDevicesLoaded(found)));
        }
        catch { }
    }

    /// <summary>
    /// DoubleBuffered is protected on Control, so a subclass is needed to turn it on for the live
    /// panel.
    /// </summary>
    private sealed class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel() { DoubleBuffered = true; }
    }
}
