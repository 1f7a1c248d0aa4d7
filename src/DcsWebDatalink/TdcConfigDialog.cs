/*
 * Edits an AppSettings instance for a hand-controller slew device, with two press-to-bind actions
 * for HMD centering and screenshots. TdcInput.Enumerate supplies the joystick list. The user picks
 * a device, two axes or POV mode, invert flags, dead zone, sensitivity and curve, and binds each
 * action to a keyboard chord or a device button. One 50 ms WinForms timer drives all live
 * behaviour: it advances any active bind capture, polls the slew device for the axis bars and
 * cursor preview, and runs the motion-detect capture that picks the two most-travelled axes. All
 * edits stay in controls and working fields and reach settings only through SaveToSettings on OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace DcsWebDatalink;

/// <summary>Configure the F-15E TDC panner hand controller: device, axes/POV, invert,
/// dead zone, sensitivity — with a live axis bar view to verify + pick the right slew axis.</summary>
public sealed class TdcConfigDialog : Form
{
    /// <summary>
    /// Number of axis slots shown and scanned per device. It sizes _travel and _axes and matches
    /// the 0–7 clamps applied to the axis combo indices.
    /// </summary>
    private const int NAxes = 8;
    private readonly AppSettings _settings;

    /// <summary>
    /// The high bit (0x8000) of the result is set when the key is down at the moment of the call.
    /// It is used only for keyboard bind capture, not for the slew device.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short GetAsyncKeyState(int vKey);

    private readonly ComboBox _device = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly ComboBox _axisX = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly ComboBox _axisY = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly CheckBox _pov = new CheckBox { Text = "Use POV hat instead of axes", AutoSize = true };
    private readonly CheckBox _invX = new CheckBox { Text = "Invert X", AutoSize = true };
    private readonly CheckBox _invY = new CheckBox { Text = "Invert Y", AutoSize = true };
    /// <summary>
    /// The 0–0.5 range matches the clamp in LoadFromSettings, which keeps a stored value from
    /// falling outside Minimum/Maximum, where setting Value would throw.
    /// </summary>
    private readonly NumericUpDown _deadzone = new NumericUpDown { DecimalPlaces = 2, Increment = 0.01m, Minimum = 0m, Maximum = 0.5m, Width = 70 };
    private readonly NumericUpDown _sens = new NumericUpDown { DecimalPlaces = 1, Increment = 0.1m, Minimum = 0.1m, Maximum = 5m, Width = 70 };
    /// <summary>
    /// The curve is kept between 1.0 and 3.0, and LoadFromSettings clamps the stored value to the
    /// same range.
    /// </summary>
    private readonly NumericUpDown _expo = new NumericUpDown { DecimalPlaces = 1, Increment = 0.1m, Minimum = 1.0m, Maximum = 3m, Width = 70 };
    private readonly BufferedPanel _viz = new BufferedPanel { Width = 376, Height = 150, BackColor = Color.FromArgb(20, 20, 24) };
    private readonly Button _detect = new Button { Text = "Bind: move your TDC slew for 3 s", Width = 220 };
    private readonly Label _live = new Label { AutoSize = true, ForeColor = Color.FromArgb(31, 78, 121) };
    /// <summary>
    /// Every tick count in this class assumes this 50 ms interval, so 20 ticks is about one second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 50 };

    // HMD Center binding (working copy)
    private readonly ComboBox _hmdDevice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    /// <summary>
    /// Index 0 of _hmdDevice is always "Keyboard"; index n ≥ 1 maps to _devices[n - 1].
    /// </summary>
    private readonly Button _hmdBind = new Button { Text = "Bind: press the center button/key", Width = 260 };
    private readonly Label _hmdBindLabel = new Label { AutoSize = true, ForeColor = Color.FromArgb(31, 78, 121) };
    /// <summary>
    /// This reader is separate from _reader, so an HMD capture can poll a different device than the
    /// slew preview.
    /// </summary>
    private readonly TdcInput _hmdReader = new TdcInput();
    /// <summary>
    /// Working copy of the HMD binding. An empty guid means a keyboard binding, button -1 means no
    /// button, and key 0 means no key.
    /// </summary>
    private string _wHmdDeviceGuid = "";
    private int _wHmdButton = -1;
    private int _wHmdKey;
    private int _wHmdKeyMods;
    /// <summary>
    /// -1 means no capture is running; 0 or more is the number of ticks left before timeout.
    /// </summary>
    private int _hmdCaptureTicks = -1;
    /// <summary>
    /// Keys or buttons already held when capture starts are recorded here and ignored, so only a
    /// new press gets bound.
    /// </summary>
    private HashSet<int>? _hmdKeyBaseline;
    private bool[]? _hmdBtnBaseline;

    // Screenshot binding (working copy)
    private readonly ComboBox _shotDevice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly Button _shotBind = new Button { Text = "Bind: press the screenshot button/key", Width = 260 };
    private readonly Button _shotClear = new Button { Text = "Clear (off)", Width = 100 };
    private readonly Label _shotBindLabel = new Label { AutoSize = true, ForeColor = Color.FromArgb(31, 78, 121) };
    /// <summary>
    /// The screenshot binding mirrors the HMD fields above, with its own reader, working copy,
    /// countdown and baselines.
    /// </summary>
    private readonly TdcInput _shotReader = new TdcInput();
    private string _wShotDeviceGuid = "";
    private int _wShotButton = -1;
    private int _wShotKey;
    private int _wShotKeyMods;
    private int _shotCaptureTicks = -1;
    private HashSet<int>? _shotKeyBaseline;
    private bool[]? _shotBtnBaseline;

    /// <summary>
    /// Polls the selected slew device every tick for the bars, the preview dot, button test and
    /// axis detection.
    /// </summary>
    private readonly TdcInput _reader = new TdcInput();
    /// <summary>
    /// Indices line up one-to-one with _device items, and are offset by one in the two bind combos
    /// because of their leading Keyboard entry.
    /// </summary>
    private List<TdcInput.JoyDevice> _devices = new List<TdcInput.JoyDevice>();
    /// <summary>
    /// Remaining ticks of motion detection, or -1 when idle.
    /// </summary>
    private int _captureTicks = -1;
    /// <summary>
    /// Largest absolute deviation from _baseline seen on each axis during the current detection.
    /// </summary>
    private float[] _travel = new float[NAxes];
    /// <summary>
    /// Null until the first successful poll after detection starts or the device changes; that poll
    /// becomes the reference point.
    /// </summary>
    private float[]? _baseline;
    private float[] _axes = new float[NAxes];
    /// <summary>
    /// The selected X/Y axis values after inversion, kept between ticks for the preview dot in
    /// VizPaint.
    /// </summary>
    private float _defX, _defY;
    /// <summary>
    /// False when the last poll failed; VizPaint then draws only a warning message.
    /// </summary>
    private bool _devOk;

    /// <summary>
    /// Builds the layout top to bottom with a running y offset, wires handlers, then loads data.
    /// LoadDevices must run before LoadFromSettings because restoring selections looks devices up
    /// by guid in _devices.
    /// </summary>
    public TdcConfigDialog(AppSettings settings)
    {
        _settings = settings;
        Text = "Controls";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(480, 748);

        // Names are added in index order, so a combo's SelectedIndex equals the axis index used by
        // PollRaw's axis array.
        for (var i = 0; i < NAxes; i++) { _axisX.Items.Add(TdcInput.AxisName(i)); _axisY.Items.Add(TdcInput.AxisName(i)); }
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 80 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 80 };
        var import = new Button { Text = "Import from DCS bindings", Width = 220 };

        var y = 12;
        // Local helper: the label goes at x 12, the control at x 150, then y advances by 30. It
        // captures y, so every call moves later rows down.
        void Row(string label, Control c) { Add(new Label { Text = label, AutoSize = true, Left = 12, Top = y + 3 }); c.Left = 150; c.Top = y; Controls.Add(c); y += 30; }

        Row("Device:", _device);
        Row("Axis X / Y:", _axisX);
        // Row has already advanced y, so y - 30 puts the Y combo on the same row as the X combo.
        _axisY.Left = 230; _axisY.Top = y - 30; Controls.Add(_axisY);   // sit beside X
        Add2(_pov, 150, y); y += 26;
        Add2(_invX, 150, y); Add2(_invY, 240, y); y += 28;
        Row("Deadzone:", _deadzone);
        Row("Sensitivity:", _sens);
        Row("Curve (smooth):", _expo);
        Add2(import, 150, y); y += 30;

        _live.Left = 12; _live.Top = y; Controls.Add(_live); y += 22;   // sits ABOVE the detect button
        Add2(_detect, 150, y); y += 30;

        _viz.Left = 12; _viz.Top = y; _viz.Paint += VizPaint; Controls.Add(_viz); y += 156;

        // --- HMD keyboard bind ---
        Add(new Label { Text = "── HMD Center ──", AutoSize = true, Left = 12, Top = y, ForeColor = Color.DimGray }); y += 24;
        Row("Center device:", _hmdDevice);
        Add2(_hmdBind, 150, y); y += 30;
        _hmdBindLabel.Left = 12; _hmdBindLabel.Top = y; Controls.Add(_hmdBindLabel); y += 24;

        // --- Screenshot bind ---
        Add(new Label { Text = "── Screenshot ──", AutoSize = true, Left = 12, Top = y, ForeColor = Color.DimGray }); y += 24;
        Row("Screenshot device:", _shotDevice);
        Add2(_shotBind, 150, y); y += 30;
        Add2(_shotClear, 150, y); y += 30;
        _shotBindLabel.Left = 12; _shotBindLabel.Top = y; Controls.Add(_shotBindLabel); y += 24;

        // --- OK / Cancel ---
        ok.Left = 290; ok.Top = y; cancel.Left = 380; cancel.Top = y;
        Controls.Add(ok); Controls.Add(cancel);
        AcceptButton = ok; CancelButton = cancel;

        // The baseline is dropped so a running detection does not measure travel against axis
        // values from the previous device.
        _device.SelectedIndexChanged += (_, _) => { _reader.DeviceGuid = SelectedDeviceGuid; _baseline = null; };
        // 50 ticks of the 50 ms timer gives about 2.5 s of sampling, and old travel is cleared so
        // only this run's motion counts.
        _detect.Click += (_, _) => { _captureTicks = 50; Array.Clear(_travel); _baseline = null; _detect.Enabled = false; };
        _hmdBind.Click += (_, _) => StartHmdCapture();
        _shotBind.Click += (_, _) => StartShotCapture();
        // Resets the working copy to "no key, no button, keyboard", which UpdateShotBindLabel
        // shows as "(none) — off".
        _shotClear.Click += (_, _) => { _wShotKey = 0; _wShotButton = -1; _wShotDeviceGuid = ""; _wShotKeyMods = 0; _shotDevice.SelectedIndex = 0; UpdateShotBindLabel(); };
        import.Click += (_, _) => OnImport();
        // Settings are written only from here, so Cancel or closing the window leaves AppSettings
        // unchanged.
        ok.Click += (_, _) => SaveToSettings();

        LoadDevices();
        LoadFromSettings();
        // Set explicitly because the reader must point at the initial selection even if no
        // selection-change event fired during loading.
        _reader.DeviceGuid = SelectedDeviceGuid;
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    private void Add(Control c) => Controls.Add(c);
    private void Add2(Control c, int left, int top) { c.Left = left; c.Top = top; Controls.Add(c); }

    // --- devices ---
    private void LoadDevices()
    {
        _devices = TdcInput.Enumerate();
        _device.Items.Clear();
        if (_devices.Count == 0) _device.Items.Add("(no joysticks detected)");
        foreach (var d in _devices) _device.Items.Add($"{d.ProductName}  ({d.AxisCount} axes)");
        if (_device.Items.Count > 0 && _devices.Count > 0) _device.SelectedIndex = 0;
        _hmdDevice.Items.Clear();
        _hmdDevice.Items.Add("Keyboard");
        foreach (var d in _devices) _hmdDevice.Items.Add($"{d.ProductName}  ({d.AxisCount} axes)");
        if (_hmdDevice.SelectedIndex < 0) _hmdDevice.SelectedIndex = 0;
        _shotDevice.Items.Clear();
        _shotDevice.Items.Add("Keyboard");
        foreach (var d in _devices) _shotDevice.Items.Add($"{d.ProductName}  ({d.AxisCount} axes)");
        if (_shotDevice.SelectedIndex < 0) _shotDevice.SelectedIndex = 0;
    }

    /// <summary>
    /// Maps the bind combo index to a device guid. Index 0 (Keyboard) or -1 gives Guid.Empty; for
    /// example index 2 gives _devices[1].Guid.
    /// </summary>
    private System.Guid SelectedHmdGuid
    {
        get
        {
            var sel = _hmdDevice.SelectedIndex;
            return sel <= 0 || sel - 1 >= _devices.Count ? System.Guid.Empty : _devices[sel - 1].Guid;
        }
    }

    /// <summary>
    /// Snapshots what is currently held so it cannot be captured, then starts a 100-tick countdown.
    /// A keyboard capture scans virtual keys 8–254. A device capture keeps a copy of the button
    /// array; if the poll fails the baseline is empty, so any pressed button counts as new.
    /// </summary>
    private void StartHmdCapture()
    {
        if (_hmdDevice.SelectedIndex <= 0)
        {
            // Keyboard: snapshot current key state as baseline.
            _hmdKeyBaseline = new HashSet<int>();
            for (var vk = 8; vk <= 254; vk++)
            {
                if ((GetAsyncKeyState(vk) & 0x8000) != 0)
                    _hmdKeyBaseline.Add(vk);
            }
            _hmdBtnBaseline = null;
        }
        else
        {
            // Device: snapshot current button state.
            _hmdReader.DeviceGuid = SelectedHmdGuid;
            var (ok, _, _, btns) = _hmdReader.PollRaw();
            _hmdBtnBaseline = ok ? (bool[])btns.Clone() : Array.Empty<bool>();
            _hmdKeyBaseline = null;
        }
        _hmdCaptureTicks = 100; // ~5 s at 50 ms
        _hmdBind.Enabled = false;
        _hmdBind.Text = "Press the center button/key…";
    }

    /// <summary>
    /// Returns to idle and restores the button. The label is refreshed from the working fields
    /// whether or not anything was captured.
    /// </summary>
    private void EndHmdCapture()
    {
        _hmdCaptureTicks = -1;
        _hmdKeyBaseline = null;
        _hmdBtnBaseline = null;
        _hmdBind.Enabled = true;
        _hmdBind.Text = "Bind: press the center button/key";
        UpdateHmdBindLabel();
    }

    /// <summary>
    /// A device binding takes priority over a key. Buttons are shown 1-based, so stored index 0
    /// reads "Device button 1".
    /// </summary>
    private void UpdateHmdBindLabel()
    {
        if (!string.IsNullOrEmpty(_wHmdDeviceGuid) && _wHmdButton >= 0)
            _hmdBindLabel.Text = $"Bound: Device button {_wHmdButton + 1}";
        else if (_wHmdKey != 0)
            _hmdBindLabel.Text = "Bound: " + TdcInput.ChordName(_wHmdKey, _wHmdKeyMods);
        else
            _hmdBindLabel.Text = "Bound: (none)";
    }

    /// <summary>
    /// Runs once per tick while a capture is active, and the first new press ends it. In keyboard
    /// mode keys are scanned in ascending code, so the lowest new key wins. Modifiers are skipped
    /// as keys; instead CurrentMods records them, so holding Ctrl and pressing F5 stores F5 plus
    /// the Ctrl flags. In device mode the lowest-index button not down at the start wins.
    /// </summary>
    private void HmdCaptureTick()
    {
        if (_hmdDevice.SelectedIndex <= 0)
        {
            // Keyboard capture: scan for a key down not in baseline (and not a modifier).
            for (var vk = 8; vk <= 254; vk++)
            {
                if (TdcInput.IsModifierVk(vk)) continue;
                if (_hmdKeyBaseline is not null && _hmdKeyBaseline.Contains(vk)) continue;
                if ((GetAsyncKeyState(vk) & 0x8000) != 0)
                {
                    _wHmdKey = vk;
                    _wHmdKeyMods = TdcInput.CurrentMods();
                    _wHmdDeviceGuid = "";
                    _wHmdButton = -1;
                    EndHmdCapture();
                    return;
                }
            }
        }
        else
        {
            // Device capture: scan for a button newly pressed vs baseline.
            var (ok, _, _, btns) = _hmdReader.PollRaw();
            if (ok)
            {
                for (var i = 0; i < btns.Length; i++)
                {
                    var wasDown = _hmdBtnBaseline is not null && i < _hmdBtnBaseline.Length && _hmdBtnBaseline[i];
                    if (btns[i] && !wasDown)
                    {
                        _wHmdButton = i;
                        // Stored as the guid's string form; LoadFromSettings matches it back
                        // against Guid.ToString of each enumerated device.
                        _wHmdDeviceGuid = SelectedHmdGuid.ToString();
                        _wHmdKey = 0;
                        _wHmdKeyMods = 0;
                        EndHmdCapture();
                        return;
                    }
                }
            }
        }

        // Timeout: if neither keyboard nor device capture found anything.
        if (--_hmdCaptureTicks < 0)
            EndHmdCapture();
    }

    /// <summary>
    /// Same index mapping as SelectedHmdGuid, but for the screenshot combo.
    /// </summary>
    private System.Guid SelectedShotGuid
    {
        get
        {
            var sel = _shotDevice.SelectedIndex;
            return sel <= 0 || sel - 1 >= _devices.Count ? System.Guid.Empty : _devices[sel - 1].Guid;
        }
    }

    /// <summary>
    /// Same baseline snapshot and 100-tick countdown as StartHmdCapture, using the screenshot
    /// reader and fields.
    /// </summary>
    private void StartShotCapture()
    {
        if (_shotDevice.SelectedIndex <= 0)
        {
            _shotKeyBaseline = new HashSet<int>();
            for (var vk = 8; vk <= 254; vk++)
            {
                if ((GetAsyncKeyState(vk) & 0x8000) != 0)
                    _shotKeyBaseline.Add(vk);
            }
            _shotBtnBaseline = null;
        }
        else
        {
            _shotReader.DeviceGuid = SelectedShotGuid;
            var (ok, _, _, btns) = _shotReader.PollRaw();
            _shotBtnBaseline = ok ? (bool[])btns.Clone() : Array.Empty<bool>();
            _shotKeyBaseline = null;
        }
        _shotCaptureTicks = 100;
        _shotBind.Enabled = false;
        _shotBind.Text = "Press the screenshot button/key…";
    }

    private void EndShotCapture()
    {
        _shotCaptureTicks = -1;
        _shotKeyBaseline = null;
        _shotBtnBaseline = null;
        _shotBind.Enabled = true;
        _shotBind.Text = "Bind: press the screenshot button/key";
        UpdateShotBindLabel();
    }

    /// <summary>
    /// Unlike the HMD label, an empty binding is described as "off", which matches the Clear
    /// button.
    /// </summary>
    private void UpdateShotBindLabel()
    {
        if (!string.IsNullOrEmpty(_wShotDeviceGuid) && _wShotButton >= 0)
            _shotBindLabel.Text = $"Bound: Device button {_wShotButton + 1}";
        else if (_wShotKey != 0)
            _shotBindLabel.Text = "Bound: " + TdcInput.ChordName(_wShotKey, _wShotKeyMods);
        else
            _shotBindLabel.Text = "Bound: (none) — off";
    }

    /// <summary>
    /// Same scan rules as HmdCaptureTick: lowest new non-modifier key, or lowest newly pressed
    /// button, with the same timeout.
    /// </summary>
    private void ShotCaptureTick()
    {
        if (_shotDevice.SelectedIndex <= 0)
        {
            // Keyboard capture: scan for a key down not in baseline (and not a modifier).
            for (var vk = 8; vk <= 254; vk++)
            {
                if (TdcInput.IsModifierVk(vk)) continue;
                if (_shotKeyBaseline is not null && _shotKeyBaseline.Contains(vk)) continue;
                if ((GetAsyncKeyState(vk) & 0x8000) != 0)
                {
                    _wShotKey = vk;
                    _wShotKeyMods = TdcInput.CurrentMods();
                    _wShotDeviceGuid = "";
                    _wShotButton = -1;
                    EndShotCapture();
                    return;
                }
            }
        }
        else
        {
            // Device capture: scan for a button newly pressed vs baseline.
            var (ok, _, _, btns) = _shotReader.PollRaw();
            if (ok)
            {
                for (var i = 0; i < btns.Length; i++)
                {
                    var wasDown = _shotBtnBaseline is not null && i < _shotBtnBaseline.Length && _shotBtnBaseline[i];
                    if (btns[i] && !wasDown)
                    {
                        _wShotButton = i;
                        _wShotDeviceGuid = SelectedShotGuid.ToString();
                        _wShotKey = 0;
                        _wShotKeyMods = 0;
                        EndShotCapture();
                        return;
                    }
                }
            }
        }

        // Timeout: if neither keyboard nor device capture found anything.
        if (--_shotCaptureTicks < 0)
            EndShotCapture();
    }

    /// <summary>
    /// The slew combo has no Keyboard entry, so its index maps directly. No selection, or the lone
    /// placeholder when nothing is attached, gives Guid.Empty.
    /// </summary>
    private System.Guid SelectedDeviceGuid =>
        (_device.SelectedIndex < 0 || _device.SelectedIndex >= _devices.Count) ? System.Guid.Empty : _devices[_device.SelectedIndex].Guid;

    /// <summary>
    /// An unknown guid leaves the current selection as it is. A change fires SelectedIndexChanged,
    /// which repoints _reader.
    /// </summary>
    private void SelectDeviceByGuid(System.Guid g)
    {
        var idx = _devices.FindIndex(d => d.Guid == g);
        if (idx >= 0) _device.SelectedIndex = idx;
    }

    // --- load/save/import ---
    private void LoadFromSettings()
    {
        if (System.Guid.TryParse(_settings.TdcDeviceGuid, out var g)) SelectDeviceByGuid(g);
        _axisX.SelectedIndex = Math.Clamp(_settings.TdcAxisX, 0, 7);
        _axisY.SelectedIndex = Math.Clamp(_settings.TdcAxisY, 0, 7);
        _pov.Checked = _settings.TdcPovMode;
        _invX.Checked = _settings.TdcInvertX;
        _invY.Checked = _settings.TdcInvertY;
        _deadzone.Value = (decimal)Math.Clamp(_settings.TdcDeadzone, 0, 0.5);
        _sens.Value = (decimal)Math.Clamp(_settings.TdcSensitivity, 0.1, 5);
        _expo.Value = (decimal)Math.Clamp(_settings.TdcExpo, 1, 3);

        // HMD Center binding
        _wHmdDeviceGuid = _settings.HmdCenterDeviceGuid ?? "";
        _wHmdButton = _settings.HmdCenterButton;
        _wHmdKey = _settings.HmdCenterKey;
        _wHmdKeyMods = _settings.HmdCenterKeyMods;

        if (string.IsNullOrEmpty(_wHmdDeviceGuid))
        {
            _hmdDevice.SelectedIndex = 0; // Keyboard
        }
        else
        {
            var hmdIdx = _devices.FindIndex(d => d.Guid.ToString() == _wHmdDeviceGuid);
            // FindIndex returns an index into _devices, so +1 skips the Keyboard entry; -1 (not
            // found) falls back to index 0.
            _hmdDevice.SelectedIndex = hmdIdx >= 0 ? hmdIdx + 1 : 0;
        }
        UpdateHmdBindLabel();

        // Screenshot binding
        _wShotDeviceGuid = _settings.ScreenshotDeviceGuid ?? "";
        _wShotButton = _settings.ScreenshotButton;
        _wShotKey = _settings.ScreenshotKey;
        _wShotKeyMods = _settings.ScreenshotKeyMods;

        if (string.IsNullOrEmpty(_wShotDeviceGuid))
        {
            _shotDevice.SelectedIndex = 0; // Keyboard
        }
        else
        {
            var shotIdx = _devices.FindIndex(d => d.Guid.ToString() == _wShotDeviceGuid);
            _shotDevice.SelectedIndex = shotIdx >= 0 ? shotIdx + 1 : 0;
        }
        UpdateShotBindLabel();
    }

    /// <summary>
    /// Copies every control and working binding into _settings, then persists it. A missing axis
    /// selection falls back to 0 for X and 1 for Y, and an empty device guid is stored as "".
    /// </summary>
    private void SaveToSettings()
    {
        _settings.TdcDeviceGuid = SelectedDeviceGuid == System.Guid.Empty ? "" : SelectedDeviceGuid.ToString();
        _settings.TdcAxisX = _axisX.SelectedIndex < 0 ? 0 : _axisX.SelectedIndex;
        _settings.TdcAxisY = _axisY.SelectedIndex < 0 ? 1 : _axisY.SelectedIndex;
        _settings.TdcPovMode = _pov.Checked;
        _settings.TdcInvertX = _invX.Checked;
        _settings.TdcInvertY = _invY.Checked;
        _settings.TdcDeadzone = (double)_deadzone.Value;
        _settings.TdcSensitivity = (double)_sens.Value;
        _settings.TdcExpo = (double)_expo.Value;

        // HMD Center binding
        _settings.HmdCenterDeviceGuid = _wHmdDeviceGuid;
        _settings.HmdCenterButton = _wHmdButton;
        _settings.HmdCenterKey = _wHmdKey;
        _settings.HmdCenterKeyMods = _wHmdKeyMods;

        // Screenshot binding
        _settings.ScreenshotDeviceGuid = _wShotDeviceGuid;
        _settings.ScreenshotButton = _wShotButton;
        _settings.ScreenshotKey = _wShotKey;
        _settings.ScreenshotKeyMods = _wShotKeyMods;

        _settings.Save();
    }

    /// <summary>
    /// TryImport gets the saved-games folder and the attached device guids. A null result shows
    /// guidance and changes nothing. If the imported device is not in the list, devices are
    /// enumerated again once. If it is still absent, the selection stays put and only the axes
    /// change, and the label says the device is not attached.
    /// </summary>
    private void OnImport()
    {
        if (DcsTdcBindingImporter.TryImport(_settings.DcsSavedGamesFolder, _devices.Select(d => d.Guid).ToList()) is not { } imp)
        {
            MessageBox.Show(this, "No F-15E \"TDC Slew\" axis binding was found in your DCS controls.\n\nBind TDC Slew Horizontal/Vertical to your slew in DCS (F-15E controls), or use the \"Bind: move your TDC slew for 3 s\" button below.",
                "Import from DCS bindings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_devices.FindIndex(d => d.Guid == imp.DeviceGuid) < 0) LoadDevices();
        SelectDeviceByGuid(imp.DeviceGuid);
        _axisX.SelectedIndex = Math.Clamp(imp.HorizAxisIndex, 0, 7);
        _axisY.SelectedIndex = Math.Clamp(imp.VertAxisIndex, 0, 7);
        // Set directly because SelectDeviceByGuid may not have changed the index, and then no
        // selection event would have updated the reader.
        _reader.DeviceGuid = SelectedDeviceGuid;
        var axn = TdcInput.AxisName(imp.HorizAxisIndex) + " / " + TdcInput.AxisName(imp.VertAxisIndex);
        // A leading "Imported" keeps this text on show in Tick until a joystick button is pressed.
        _live.Text = SelectedDeviceGuid == imp.DeviceGuid ? "Imported: axes " + axn : "Imported axes " + axn + " — device not currently attached";
    }

    // --- live tick: capture + viz ---
    private void Tick()
    {
        // HMD bind capture.
        if (_hmdCaptureTicks >= 0) HmdCaptureTick();
        // Screenshot bind capture.
        if (_shotCaptureTicks >= 0) ShotCaptureTick();

        _devOk = false;
        var (ok, axes, _, btns) = _reader.PollRaw();
        if (ok)
        {
            _devOk = true;
            // Both the bars and the preview use only successful polls; after a failure the last
            // values remain but _devOk hides them.
            _axes = axes;
            var xi = _axisX.SelectedIndex; var yi = _axisY.SelectedIndex;
            // An axis index outside 0–7, such as -1 with no selection, reads as 0, and inversion
            // simply negates the value.
            var dx = xi >= 0 && xi < NAxes ? axes[xi] : 0f; if (_invX.Checked) dx = -dx;
            var dy = yi >= 0 && yi < NAxes ? axes[yi] : 0f; if (_invY.Checked) dy = -dy;
            _defX = dx; _defY = dy;

            // Motion detection: record per-axis travel from a baseline taken at capture start.
            if (_captureTicks >= 0)
            {
                // The first successful poll after detection starts becomes the baseline. The
                // countdown below also advances only on successful polls.
                _baseline ??= (float[])axes.Clone();
                for (var i = 0; i < NAxes; i++) _travel[i] = Math.Max(_travel[i], Math.Abs(axes[i] - _baseline[i]));
                // Shows a whole-second countdown: 50/20+1 = 3, 39/20+1 = 2, 19/20+1 = 1.
                _detect.Text = $"Detecting… {_captureTicks / 20 + 1}s — move slew";
                if (--_captureTicks < 0)
                {
                    // Axes are ranked by travel. For example, travel X 0.9, Y 0.7 and the rest
                    // 0.02 gives X=0 and Y=1. OrderByDescending is stable, so tied axes keep index
                    // order.
                    var best = Enumerable.Range(0, NAxes).OrderByDescending(i => _travel[i]).ToArray();
                    _axisX.SelectedIndex = best[0]; _axisY.SelectedIndex = best[1];
                    _detect.Text = "Bind: move your TDC slew for 3 s"; _detect.Enabled = true;
                }
            }

            // Button test: show the first pressed joystick button. An import result stays on show
            // until a button is pressed.
            if (!_live.Text.StartsWith("Imported")) _live.Text = "Button test: press any joystick button";
            // The lowest-numbered pressed button is shown 1-based and replaces any import message.
            for (var i = 0; i < btns.Length; i++)
                if (btns[i]) { _live.Text = $"Pressed: Button {i + 1}"; break; }
        }
        else if (!_live.Text.StartsWith("Imported"))
        {
            _live.Text = "Button test: press any joystick button";
        }
        // Repaints every tick, even after a failed poll, so the "not responding" message appears
        // straight away.
        _viz.Invalidate();
    }

    // --- viz ---
    private static readonly string[] AxisShort = { "X", "Y", "Z", "Rx", "Ry", "Rz", "S0", "S1" };
    /// <summary>
    /// Draws one centred bar per axis, highlighting the chosen X axis in blue and Y in green. A
    /// square preview shows the dead zone circle and a dot for the processed X/Y values.
    /// </summary>
    private void VizPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Color.FromArgb(20, 20, 24));
        if (!_devOk) { TextRenderer.DrawText(g, "Device not responding / none selected", Font, new Point(8, 8), Color.Orange); return; }
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Bars are 140 px wide and rows 16 px apart; 8 rows end at y 132, and the legend row sits
        // below them.
        const int lw = 6, bw = 140, bh = 10, pitch = 16, top = 4; // 16px/row fits 8 rows + legend in the 150px panel
        using var grid = new Pen(Color.FromArgb(80, 80, 90));
        using var mid = new Pen(Color.FromArgb(120, 120, 130));
        for (var i = 0; i < NAxes; i++)
        {
            var yb = top + i * pitch; var isX = i == _axisX.SelectedIndex; var isY = i == _axisY.SelectedIndex;
            var col = isX ? Color.DeepSkyBlue : isY ? Color.LimeGreen : Color.Gainsboro;
            TextRenderer.DrawText(g, AxisShort[i], Font, new Point(lw, yb - 3), col);
            var x0 = lw + 22;
            g.DrawRectangle(grid, x0, yb, bw, bh);
            var cx = x0 + bw / 2;
            g.DrawLine(mid, cx, yb, cx, yb + bh);
            // Values are clamped to ±1 and scaled by 69 px (bw/2 - 1) from the centre. For
            // example, 0.5 fills 34 px to the right and -1 fills 69 px to the left.
            var v = Math.Clamp(_axes[i], -1f, 1f);
            var px = cx + (int)(v * (bw / 2 - 1));
            using var fill = new SolidBrush(isX | isY ? col : Color.SlateGray);
            g.FillRectangle(fill, Math.Min(cx, px), yb + 1, Math.Abs(px - cx), bh - 1);
        }
        TextRenderer.DrawText(g, "= cursor X", Font, new Point(lw, top + NAxes * pitch), Color.DeepSkyBlue);
        TextRenderer.DrawText(g, "= cursor Y", Font, new Point(lw + 90, top + NAxes * pitch), Color.LimeGreen);

        // square derived-cursor preview at (244, 8) size 120
        const int bx = 244, by2 = 8, bs = 120;
        // half is 58 px, so a deflection of ±1 reaches just inside the 120 px square's border.
        var cx2 = bx + bs / 2; var cy2 = by2 + bs / 2; var half = bs / 2 - 2;
        g.DrawRectangle(grid, bx, by2, bs, bs);
        g.DrawLine(mid, cx2, by2, cx2, by2 + bs); g.DrawLine(mid, bx, cy2, bx + bs, cy2);
        // The dead zone is drawn at the same scale; 0.10 gives a 5 px radius, and circles of 1 px
        // or less are skipped.
        var dz = (int)((float)_deadzone.Value * half);
        if (dz > 1) { using var dzp = new Pen(Color.FromArgb(120, 120, 70)); g.DrawEllipse(dzp, cx2 - dz, cy2 - dz, dz * 2, dz * 2); }
        // Screen y grows downward, so Y is subtracted: _defY 0.5 places the dot 29 px above
        // centre. The dot itself has no dead zone, sensitivity or curve applied.
        var dx = cx2 + (int)(_defX * half); var dy = cy2 - (int)(_defY * half);
        using var dot = new SolidBrush(Color.OrangeRed); g.FillEllipse(dot, dx - 4, dy - 4, 8, 8);
        TextRenderer.DrawText(g, "slew (push up → dot up)", Font, new Point(bx, by2 + bs + 2), Color.Gainsboro);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The timer is stopped first so no later Tick polls a reader that has already been
        // disposed.
        _timer.Stop(); _timer.Dispose(); _reader.Dispose(); _hmdReader.Dispose(); _shotReader.Dispose(); base.OnFormClosed(e);
    }

    /// <summary>
    /// Double buffering keeps the panel from flickering when it is repainted 20 times a second.
    /// </summary>
    private sealed class BufferedPanel : Panel { public BufferedPanel() => DoubleBuffered = true; }
}
