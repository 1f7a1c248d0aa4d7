/*
 * Exercises the controls dialogs, the DCS binding readers and the input helpers. Bindings are
 * written as diff files into temporary saved-games folders. Devices come from a DINPUT_DEVICES
 * text file, which the DirectInput layer rereads on every poll; each test sets it and clears it in
 * finally so that no other test sees it. Dialog tests drive the forms directly, reaching private
 * members through reflection, and read the outcome back with AppSettings.Load. The startup test
 * runs the program under Mono with its own HOME and watches its settings file.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using App.HookInstaller;
using DcsControls;
using DcsWebDatalink;
using Xunit;
using static App.Tests.BindingDetectionTests;

namespace App.Tests;

public class ControlsTests
{
    /// <summary>
    /// A second device that most tests leave out of the device file, so the code sees it as
    /// unplugged.
    /// </summary>
    private static readonly Guid Throttle = new("aaaaaaaa-0000-0000-0000-000000000001");

    /// <summary>
    /// Builds the reformers table with one-based entries, e.g. ("LCtrl", "JOY_BTN3") gives [1] =
    /// "LCtrl", [2] = "JOY_BTN3".
    /// </summary>
    private static string Reformers(params string[] names) =>
        "[\"reformers\"] = { " + string.Concat(names.Select((n, i) => $"[{i + 1}] = \"{n}\", ")) + "}, ";

    /// <summary>
    /// The four TDC Switch directions, in up, down, left, right order.
    /// </summary>
    private static string FourWay(string up, string down, string left, string right) =>
        Binding(up, "TDC Switch UP") + Binding(down, "TDC Switch DOWN") + Binding(left, "TDC Switch LEFT") + Binding(right, "TDC Switch RIGHT");

    /// <summary>
    /// The three Auto Acquisition Switch positions: FWD, AFT and PRESS.
    /// </summary>
    private static string AutoAcq(string fwd, string aft, string press) =>
        Binding(fwd, "Auto Acquisition Switch FWD") + Binding(aft, "Auto Acquisition Switch AFT") + Binding(press, "Auto Acquisition Switch PRESS");

    /// <summary>
    /// Like WriteJoystickDiff, but into an existing saved-games folder and under a chosen kind and
    /// file name, so several device or keyboard files can share one folder.
    /// </summary>
    private static void WriteDiff(string savedGames, string kind, string file, string content)
    {
        var dir = Path.Combine(savedGames, "Config", "Input", "F-15E", kind);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, file), content);
    }

    /// <summary>A DINPUT_DEVICES file holding one stand-in device line per device.</summary>
    private static string DeviceFile(string pov, params Guid[] devices)
    {
        // A new folder per call, so tests never share a device file.
        var file = Path.Combine(TestEnvironment.NewFolder(), "devices.txt");
        // One line per guid, in the order given. The guid uses the default lower-case format, and
        // only the hat field (pov) varies between tests.
        File.WriteAllLines(file, devices.Select(d => $"{{{d}}} | Device | 0 0 | {pov} | 0000"));
        return file;
    }

    // ── jobs ────────────────────────────────────────────────────────────

    [Fact]
    public void ImportFromDcsSavesWhatTheReaderFound()
    {
        // The stick holds a hat-bound TDC switch and a visor toggle on JOY_BTN9 with a JOY_BTN3
        // modifier.
        var savedGames = WriteJoystickDiff(Stick, FourWay("JOY_BTN_POV1_U", "JOY_BTN_POV1_D", "JOY_BTN_POV1_L", "JOY_BTN_POV1_R")
            + Binding("JOY_BTN9", "Helmet Visor/NVG Toggle", Reformers("JOY_BTN3")));
        // The boat switch is on an unplugged throttle: its import rescans, and the slew keeps its device.
        WriteDiff(savedGames, "joystick", $"Throttle {{{Throttle.ToString().ToUpperInvariant()}}}.diff.lua", Binding("JOY_BTN10", "Boat Switch AFT"));
        // Only the stick is listed, so the throttle counts as absent.
        Environment.SetEnvironmentVariable("DINPUT_DEVICES", DeviceFile("-1", Stick));
        try
        {
            // The form is built with only the saved-games folder set, so every saved binding comes
            // from the import.
            using var form = new ControlsForm(new AppSettings { DcsSavedGamesFolder = savedGames });
            // The import ends in a modal message; a timer running inside its loop closes it.
            using var closer = new System.Windows.Forms.Timer { Interval = 100 };
            // Closes the result message by its title. Invoke blocks inside the message's modal
            // loop, so only a timer ticking in that loop can reach it.
            closer.Tick += (_, _) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Import from DCS bindings")?.Close();
            closer.Start();
            // ImportFromDcs is private and is reached through reflection.
            typeof(ControlsForm).GetMethod("ImportFromDcs", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
            // The live view has polled the imported device by now; closing stops it and disposes it.
            form.Close();
        }
        finally { Environment.SetEnvironmentVariable("DINPUT_DEVICES", null); }

        // The import saved its result; loading it afresh checks what was written rather than the
        // form's memory.
        var s = AppSettings.Load();
        var stick = Stick.ToString();
        // Hat keys put the TDC into button mode on the stick.
        Assert.Equal((stick, true), (s.TdcDeviceGuid, s.TdcButtonMode));
        // Hat bindings are kept as their raw key names rather than numbers.
        Assert.Equal(("JOY_BTN_POV1_U", "JOY_BTN_POV1_D", "JOY_BTN_POV1_L", "JOY_BTN_POV1_R"), (s.TdcBtnUp, s.TdcBtnDown, s.TdcBtnLeft, s.TdcBtnRight));
        // JOY_BTN9 and its JOY_BTN3 modifier become 8 and 2.
        Assert.Equal((stick, 8, 2), (s.VisorDeviceGuid, s.VisorButton, s.VisorModButton));
        // The boat switch lands on the throttle's guid with button 9 (JOY_BTN10), and -1 marks
        // that it has no modifier.
        Assert.Equal((Throttle.ToString(), 9, -1), (s.UndesigDeviceGuid, s.UndesigButton, s.UndesigModButton));
        // No Auto Acq binding in the files: "nothing found" leaves the switch unbound.
        Assert.Equal(("", -1), (s.ZoomSwitchDeviceGuid, s.ZoomFwdButton));
    }

    // The saved slew device is unplugged: OK keeps it, in slew mode, rather than the Keyboard the combo shows.
    [Fact]
    public void OkKeepsAnUnpluggedSlewDevice()
    {
        // Only the stick is plugged in; the saved slew device is the throttle.
        Environment.SetEnvironmentVariable("DINPUT_DEVICES", DeviceFile("-1", Stick));
        try
        {
            using var form = new ControlsForm(new AppSettings { TdcDeviceGuid = Throttle.ToString() });
            form.Show();
            var loading = typeof(ControlsForm).GetField("loading", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // Waits up to 200 × 25 ms, about 5 s, for the private loading flag to clear, pumping
            // messages so that the form's loading work can finish before OK is pressed.
            for (var i = 0; i < 200 && (bool)loading.GetValue(form)!; i++) { Application.DoEvents(); Thread.Sleep(25); }
            // AcceptButton is the dialog's OK button.
            form.AcceptButton!.PerformClick();
            form.Close();
        }
        finally { Environment.SetEnvironmentVariable("DINPUT_DEVICES", null); }

        var s = AppSettings.Load();
        // The throttle guid survives and keyboard mode stays off, even though the combo could not
        // select that device.
        Assert.Equal((Throttle.ToString(), false), (s.TdcDeviceGuid, s.TdcKeyboardMode));
    }

    [Fact]
    public void StartupDetectsBindingsAndClearsAbsentDevices()
    {
        // The absent devices are cleared before the switch detection, which then finds the Auto
        // Acq switch again on the attached stick.
        var savedGames = WriteJoystickDiff(Stick, AutoAcq("JOY_BTN5", "JOY_BTN6", "JOY_BTN7"));
        // A keyboard file binding the four TDC directions to the number pad.
        WriteDiff(savedGames, "keyboard", "Keyboard.diff.lua", FourWay("Num8", "Num2", "Num4", "Num6"));
        var home = TestEnvironment.NewFolder();
        var config = Path.Combine(home, ".config", "DcsWebDatalink");
        Directory.CreateDirectory(config);
        // An empty hook-installed marker is written next to the settings; only its existence is
        // set up.
        File.WriteAllText(Path.Combine(config, "hook-installed"), "");
        var settingsFile = Path.Combine(config, "settings.json");
        // Terms and version already seen, nothing bound yet but a visor and the Auto Acq switch on a device that is gone.
        File.WriteAllText(settingsFile, JsonSerializer.Serialize(new AppSettings
        {
            AcceptedTermsVersion = "2026-07", LastRunVersion = "1.0.0", DcsSavedGamesFolder = savedGames,
            VisorDeviceGuid = Throttle.ToString(), VisorButton = 3, ZoomSwitchDeviceGuid = Throttle.ToString(), ZoomFwdButton = 1,
        }));

        // The program runs as a separate Mono process, so its startup work runs exactly as it
        // would for a user.
        var start = new ProcessStartInfo("mono", $"\"{TestEnvironment.ProgramExe}\"") { UseShellExecute = false };
        // HOME and XDG_CONFIG_HOME point at the temporary home, so the program reads and writes
        // the settings prepared above.
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        // Only the stick is attached; the throttle that the saved visor and zoom switch name is
        // absent.
        start.EnvironmentVariables["DINPUT_DEVICES"] = DeviceFile("-1", Stick);
        AppSettings? s = null;
        using (var app = Process.Start(start)!)
        {
            try
            {
                // Rereads the settings every 250 ms, up to 240 times (about 60 s), until they show
                // keyboard mode, a cleared visor and the zoom switch found again on button 4.
                for (var i = 0; i < 240 && !(s is { TdcKeyboardMode: true, VisorDeviceGuid: "", ZoomFwdButton: 4 }); i++)
                {
                    Thread.Sleep(250);
                    // The file can be half written while the program saves it; a failed parse is
                    // ignored and retried on the next round.
                    try { s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(settingsFile)); } catch (Exception) { }
                }
            }
            finally { app.Kill(); app.WaitForExit(); }
        }

        // Num8, Num2, Num4 and Num6 become the virtual-key codes of Keys.NumPad8, NumPad2, NumPad4
        // and NumPad6 (104, 98, 100, 102), and keyboard mode clears the device guid.
        Assert.Equal((true, "", 104, 98, 100, 102), (s!.TdcKeyboardMode, s.TdcDeviceGuid, s.TdcKeyUp, s.TdcKeyDown, s.TdcKeyLeft, s.TdcKeyRight));
        // The visor was bound on the absent throttle, so it is cleared to "" and -1.
        Assert.Equal(("", -1), (s.VisorDeviceGuid, s.VisorButton));
        // JOY_BTN5, 6 and 7 on the stick become 4, 5 and 6.
        Assert.Equal((Stick.ToString(), 4, 5, 6), (s.ZoomSwitchDeviceGuid, s.ZoomFwdButton, s.ZoomAftButton, s.ZoomPressButton));
    }

    // The TDC dialog, which the program never opens: OK saves the device and axes chosen in it.
    [Fact]
    public void TdcConfigDialogOkSavesTheChosenDeviceAndAxes()
    {
        // The device file lists the throttle first and then the stick.
        Environment.SetEnvironmentVariable("DINPUT_DEVICES", DeviceFile("-1", Throttle, Stick));
        try
        {
            using var dialog = new TdcConfigDialog(new AppSettings());
            dialog.Show();
            // The device combo comes first, then axis X and axis Y.
            var combos = dialog.Controls.OfType<ComboBox>().ToList();
            (combos[0].SelectedIndex, combos[1].SelectedIndex, combos[2].SelectedIndex) = (1, 3, 5);
            // OK is found by its text; it saves and closes the dialog.
            dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
        }
        finally { Environment.SetEnvironmentVariable("DINPUT_DEVICES", null); }

        var s = AppSettings.Load();
        // Device index 1 is the second line, the stick, and the axis combo indices are saved
        // unchanged as 3 and 5.
        Assert.Equal((Stick.ToString(), 3, 5), (s.TdcDeviceGuid, s.TdcAxisX, s.TdcAxisY));
    }

    [Fact]
    public void TdcImporterReadsSlewAxesAndAutoAcqButtons()
    {
        // JOY_Z and JOY_SLIDER1 are the slew axes, and buttons 1, 2 and 12 are the Auto Acq
        // switch.
        var savedGames = WriteJoystickDiff(Stick, Binding("JOY_Z", "TDC Slew Horizontal") + Binding("JOY_SLIDER1", "TDC Slew Vertical")
            + AutoAcq("JOY_BTN1", "JOY_BTN2", "JOY_BTN12"));

        var slew = DcsTdcBindingImporter.TryImport(savedGames, new[] { Stick })!.Value;
        var acq = DcsTdcBindingImporter.TryImportAutoAcq(savedGames)!.Value;

        // In the X, Y, Z, Rx, Ry, Rz, S0, S1 order, JOY_Z is 2 and JOY_SLIDER1, the first slider,
        // is 6.
        Assert.Equal((Stick, 2, 6), (slew.DeviceGuid, slew.HorizAxisIndex, slew.VertAxisIndex));
        // TryImportAutoAcq is given no device list and still reports the stick; one-based buttons
        // 1, 2 and 12 become 0, 1 and 11.
        Assert.Equal((Stick, 0, 1, 11), (acq.DeviceGuid, acq.FwdButtonIndex, acq.AftButtonIndex, acq.PushButtonIndex));
    }

    // ── ControlBindingReader rules ──────────────────────────────────────

    [Fact]
    public void UnknownReformerSkipsABindingAndTheFirstJoyButtonModifierIsKept()
    {
        // The first visor binding uses LWin, the second uses LCtrl with two button reformers, and
        // the boat switch's only binding uses a reformer named JOY_BTN4_Modifier.
        var savedGames = WriteJoystickDiff(Stick,
            Binding("JOY_BTN2", "Helmet Visor/NVG Toggle", Reformers("LWin"))
            + Binding("JOY_BTN4", "Helmet Visor/NVG Toggle", Reformers("LCtrl", "JOY_BTN3", "JOY_BTN6"))
            + Binding("JOY_BTN10", "Boat Switch AFT", Reformers("JOY_BTN4_Modifier")));

        var visor = ControlBindingReader.LoadHelmetVisor(savedGames)!.Value;

        // The LWin binding is skipped. JOY_BTN4 gives button 3, LCtrl gives flag value 1, and
        // JOY_BTN3, the first button reformer, gives modifier 2 while JOY_BTN6 is dropped.
        Assert.Equal((3, 1, 2), (visor.Button, visor.Modifiers.Flags, visor.Modifiers.Modifier));
        // The boat switch's only binding has a reformer the reader does not accept, so nothing is
        // found.
        Assert.Null(ControlBindingReader.LoadBoatSwitch(savedGames));
    }

    [Fact]
    public void LastBindingWinsAndHatKeysStayRaw()
    {
        // JOY_BTN1 is bound to TDC Switch UP before the hat, and Auto Acq FWD is bound again to
        // JOY_BTN8 after JOY_BTN5.
        var savedGames = WriteJoystickDiff(Stick, Binding("JOY_BTN1", "TDC Switch UP")
            + FourWay("JOY_BTN_POV1_U", "JOY_BTN_POV1_D", "JOY_BTN_POV1_L", "JOY_BTN_POV1_R")
            + AutoAcq("JOY_BTN5", "JOY_BTN6", "JOY_BTN7") + Binding("JOY_BTN8", "Auto Acquisition Switch FWD"));

        var hat = ControlBindingReader.LoadTdcSwitch(savedGames)!.Value;

        // The later hat binding replaces JOY_BTN1.
        Assert.Equal(("JOY_BTN_POV1_U", "JOY_BTN_POV1_D", "JOY_BTN_POV1_L", "JOY_BTN_POV1_R"), (hat.Up, hat.Down, hat.Left, hat.Right));
        // JOY_BTN8, the later FWD binding, wins as 7.
        Assert.Equal(7, ControlBindingReader.LoadAutoAcquisition(savedGames)!.Value.FwdButton);
    }

    [Fact]
    public void APreferredDeviceWinsOverFileOrder()
    {
        // The stick's file and the throttle's file both bind Boat Switch AFT.
        var savedGames = WriteJoystickDiff(Stick, Binding("JOY_BTN1", "Boat Switch AFT"));
        WriteDiff(savedGames, "joystick", $"Throttle {{{Throttle.ToString().ToUpperInvariant()}}}.diff.lua", Binding("JOY_BTN2", "Boat Switch AFT"));

        var throttle = ControlBindingReader.LoadBoatSwitch(savedGames, new[] { Throttle })!.Value;
        // With the throttle preferred, its JOY_BTN2 binding wins as button 1.
        Assert.Equal((Throttle, 1), (throttle.DeviceGuid, throttle.Button));
        // Preferring the stick picks the stick's binding instead.
        Assert.Equal(Stick, ControlBindingReader.LoadBoatSwitch(savedGames, new[] { Stick })!.Value.DeviceGuid);
    }

    // ── DeviceService and TdcInput rules ────────────────────────────────

    [Fact]
    public void DcsKeyNamesButtonsAndHatDirections()
    {
        // DCS key names map to virtual-key codes: letters and digits to their characters, NumN and
        // Num* to the numpad keys, and a name with no mapping, such as LWin, to 0.
        Assert.Equal(new[] { 'A', '7', (int)Keys.F5, (int)Keys.NumPad4, (int)Keys.Multiply, (int)Keys.PageDown, (int)Keys.Up, 0 },
            new[] { "A", "7", "F5", "Num4", "Num*", "PageDown", "Up", "LWin" }.Select(DeviceService.DikToVk));
        // Buttons show one-based numbers, and slots from 1000 upwards are hat directions, 1000
        // being Up and 1003 Left.
        Assert.Equal(new[] { "Button 1", "Button 12", "POV Up", "POV Left" }, new[] { 0, 11, 1000, 1003 }.Select(DeviceService.ButtonName));
        // A diagonal (45°) matches both neighbours; a centred hat (-1, or 65535 on some drivers) none.
        Assert.Equal(new[] { true, true, false, false }, Enumerable.Range(1000, 4).Select(slot => DeviceService.PovMatches(slot, 4500)));
        Assert.DoesNotContain(true, Enumerable.Range(1000, 4).SelectMany(slot => new[] { -1, 65535 }.Select(pov => DeviceService.PovMatches(slot, pov))));
    }

    [Fact]
    public void ChordNeedsExactlyItsModifiers()
    {
        // With the key down and only the second flag held, which stands for ModCtrl, the chord
        // matches.
        Assert.True(TdcInput.MatchesChord(true, true, false, false, 'J', TdcInput.ModCtrl));
        // A third held flag is a modifier the chord did not ask for, so it fails.
        Assert.False(TdcInput.MatchesChord(true, true, true, false, 'J', TdcInput.ModCtrl));
        // Without the second flag the required modifier is missing.
        Assert.False(TdcInput.MatchesChord(true, false, false, false, 'J', TdcInput.ModCtrl));
        // Key 0 with no modifiers never counts as a chord.
        Assert.False(TdcInput.MatchesChord(true, false, false, false, 0, 0));
    }

    [Fact]
    public void PovModeReadsTheHatAsADirection()
    {
        // The hat starts at 9000, i.e. 90°, pointing right.
        var file = DeviceFile("9000", Stick);
        Environment.SetEnvironmentVariable("DINPUT_DEVICES", file);
        try
        {
            // Disposed at the end with a device open, so its hidden window is destroyed too.
            using var tdc = new TdcInput { DeviceGuid = Stick, PovMode = true, InvertY = true };
            // Each Poll rereads the file, so rewriting it between polls changes the reading.
            var right = tdc.Poll();
            File.WriteAllText(file, $"{{{Stick}}} | Device | 0 0 | 0 | 0000");
            var up = tdc.Poll();
            File.WriteAllText(file, $"{{{Stick}}} | Device | 0 0 | -1 | 0000");
            var centred = tdc.Poll();
            // An empty file drops the device's line, which the device layer reports as a lost
            // device.
            File.WriteAllText(file, "");
            var lost = tdc.Poll();

            // 90° gives x = 1 and y = 0. Adding 0.0 turns a possible negative zero into positive
            // zero before comparing.
            Assert.Equal((true, 1.0, 0.0), (right.ok, Math.Round(right.x, 3), Math.Round(right.y, 3) + 0.0));
            // 0° (up) gives y = -1 with InvertY set.
            Assert.Equal((true, 0.0, -1.0), (up.ok, Math.Round(up.x, 3) + 0.0, Math.Round(up.y, 3)));
            // A centred hat (-1) is still a good reading, at the origin.
            Assert.Equal((true, 0f, 0f), centred);
            // The lost device turns into ok = false rather than an exception.
            Assert.False(lost.ok);
        }
        finally { Environment.SetEnvironmentVariable("DINPUT_DEVICES", null); }
    }
}
