/*
 * Writes a binding file for one device into a new saved-games folder and checks that
 * ControlBindingReader turns its entries into zero-based axis and button indices. Binding and
 * WriteJoystickDiff are shared with ControlsTests through its static import.
 */
using App.HookInstaller;
using Xunit;

namespace App.Tests;

public class BindingDetectionTests
{
    internal static readonly Guid Stick = new("11111111-2222-3333-4444-555555555555");

    /// <summary>
    /// One binding entry: the key, any reformers text inserted verbatim, then the action name,
    /// ending in a newline so entries can simply be concatenated.
    /// </summary>
    internal static string Binding(string key, string name, string reformers = "") =>
        $"[1] = {{ [\"key\"] = \"{key}\", {reformers}}}, }}, [\"name\"] = \"{name}\",\n";

    internal static string WriteJoystickDiff(Guid device, string content)
    {
        var savedGames = TestEnvironment.NewFolder();
        var dir = Path.Combine(savedGames, "Config", "Input", "F-15E", "joystick");
        Directory.CreateDirectory(dir);
        // The file name carries the device guid in upper case inside braces, and the returned root
        // is what the readers take.
        File.WriteAllText(Path.Combine(dir, $"Stick {{{device.ToString().ToUpperInvariant()}}}.diff.lua"), content);
        return savedGames;
    }

    [Fact]
    public void ReadsSlewAxesAndAutoAcqWithButtonModifier()
    {
        var savedGames = WriteJoystickDiff(Stick,
            Binding("JOY_RX", "TDC Slew Horizontal") + Binding("JOY_RY", "TDC Slew Vertical")
            + Binding("JOY_BTN5", "Auto Acquisition Switch FWD", "[\"reformers\"] = { [1] = \"JOY_BTN3\", }, ")
            + Binding("JOY_BTN6", "Auto Acquisition Switch AFT")
            + Binding("JOY_BTN7", "Auto Acquisition Switch PRESS"));

        var slew = ControlBindingReader.LoadTdcSlew(savedGames, new[] { Stick });
        var autoAcq = ControlBindingReader.LoadAutoAcquisition(savedGames, new[] { Stick });

        // Axes count from zero in X, Y, Z, Rx, Ry order, so JOY_RX is 3 and JOY_RY is 4.
        Assert.Equal((Stick, 3, 4), (slew!.Value.DeviceGuid, slew.Value.AxisX, slew.Value.AxisY));
        // Button numbers in the file are one-based: JOY_BTN5, 6 and 7 come back as 4, 5 and 6.
        Assert.Equal((4, 5, 6), (autoAcq!.Value.FwdButton, autoAcq.Value.AftButton, autoAcq.Value.PressButton));
        // The JOY_BTN3 reformer on FWD becomes modifier 2, while AFT has no reformer and so no
        // modifier.
        Assert.Equal(2, autoAcq.Value.FwdModifiers.Modifier);
        Assert.Null(autoAcq.Value.AftModifiers.Modifier);
    }
}
