/*
 * Runs the tray application's start-up. The two overlay command-line modes return an exit code and
 * end the process first. Next, Velopack runs its install and uninstall callbacks, and the app
 * makes sure only one instance is running. One settings object then passes through the update
 * gate, terms acceptance, hook setup, overlay deployment and control-binding auto-detection, and
 * is saved after each step that changes it. Finally the tray context runs under a 1 ms timer
 * resolution. A local function caches the device enumeration, so every detection step shares one
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using DcsControls;
using DcsWebDatalink;

namespace App.HookInstaller;

internal static class Startup
{
    /// <summary>
    /// Compared with settings.AcceptedTermsVersion at start-up, and written there once the terms
    /// dialog returns OK.
    /// </summary>
    private const string TermsVersion = "2026-07";

    /// <summary>
    /// timeBeginPeriod and timeEndPeriod set the system timer resolution in milliseconds, and each
    /// begin call must be matched by an end call with the same value.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint TimeBeginPeriod(uint periodMs);


    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint TimeEndPeriod(uint periodMs);


    /// <summary>
    /// Windows Forms needs a single-threaded apartment for its dialogs and message loop.
    /// </summary>
    [STAThread]
    static void Main()
    {


        // GetCommandLineArgs puts the executable path at index 0, so the mode flag is args[1] and
        // the game folder is args[2]. Each mode exits with its own return code and shows no UI.
        string[] args = Environment.GetCommandLineArgs();
        if (args.Length >= 3 && args[1] == "--deploy-overlay")
            Environment.Exit(DeployOverlay(args[2]));

        if (args.Length >= 3 && args[1] == "--remove-overlay")
            Environment.Exit(RemoveOverlay(args[2]));


        // Placed before the mutex and any UI, so a launch driven by the installer runs only the
        // hook refresh or removal callback.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => HookInstaller2.RefreshInstalledHooks())
            .OnBeforeUninstallFastCallback(_ => StartupMaintenance.RemoveAll())     // clean uninstall
            .Run();                                                    // pass-through unless a Velopack op


        using Mutex singleInstance = new Mutex(true, "DcsWebDatalink_SingleInstance", out bool createdNew);
        // createdNew is false when another process already owns the named mutex. The using
        // declaration holds ownership until Main returns, which is after the tray loop ends.
        if (!createdNew)
        {
            MessageBox.Show("Modern F-15E is already running.\nCheck the system tray.",
                "Already Running", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }


        UpdateChecker.Initialize();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // This one object is changed by every later step. Where a helper may save settings itself,
        // the object is reloaded afterwards.
        var settings = AppSettings.Load();

        // A false result means an update notice was shown, and start-up ends without running the
        // tray.
        if (!PassesUpdateGate(settings))
            return;



        if (VersionRules.IsVersionChanged(settings.AcceptedTermsVersion, TermsVersion))
        {
            using var terms = new TermsDialog();
            // Cancelling ends start-up before anything is saved, so the dialog appears again on
            // the next launch.
            if (terms.ShowDialog() != DialogResult.OK)
                return;
            settings.AcceptedTermsVersion = TermsVersion;
            settings.Save();
        }
        // Read from the settings as loaded before the hook steps. GetVersionNotice uses it and
        // then overwrites LastRunVersion.
        bool firstRun = VersionRules.IsMissing(settings.LastRunVersion);
        if (HookInstaller2.IsMarkerMissing)
        {
            HookInstaller2.InstallWithPrompt();
            // Reloaded so later steps see what the prompt saved rather than the copy loaded above.
            settings = AppSettings.Load();
        }
        else
        {
            // The folder counts only if it is set and still exists on disk. Otherwise the user is
            // asked, and hook configuration runs only when a folder is available.
            bool hasSavedGames = !string.IsNullOrEmpty(settings.DcsSavedGamesFolder) && Directory.Exists(settings.DcsSavedGamesFolder);
            if (!hasSavedGames)
            {
                hasSavedGames = HookInstaller2.PromptForSavedGamesFolder();
                settings = AppSettings.Load();
            }
            if (hasSavedGames)
            {
                HookInstaller2.EnsureHookConfigured();
            }
        }


        bool vrDeployed = false;
        // With a valid game root the overlay is deployed. Without one, an enabled SA page is
        // undeployed instead.
        if (GamePaths.IsVrModAvailable() || VrConfigPatcher.IsVrModAvailable())
        {
            if (GamePaths.IsDcsInstallRoot(settings.DcsGameFolder))
            {
                vrDeployed = GameInstaller.CheckAndDeploy(settings);
            }
            else if (settings.SaPageEnabled)
            {
                GameInstaller.TryUndeploy(settings);
            }
        }


        // Filled lazily by GetDeviceGuids, so the detection blocks below enumerate devices at most
        // once per start.
        List<Guid>? deviceGuids = null;
        // Runs only when no TDC device or keyboard mode is set. It tries an analog slew axis
        // first, then a switch given as four buttons, then keyboard keys. The first match is saved
        // and the rest are skipped.
        if (string.IsNullOrEmpty(settings.TdcDeviceGuid) && !settings.TdcKeyboardMode)
        {
            var tdcGuids = GetDeviceGuids();
            var slew = ControlBindingReader.LoadTdcSlew(settings.DcsSavedGamesFolder, tdcGuids);
            if (slew is { } stick)
            {
                settings.TdcDeviceGuid = stick.DeviceGuid.ToString();
                settings.TdcAxisX = stick.AxisX;
                settings.TdcAxisY = stick.AxisY;
                settings.Save();
            }
            else
            {
                var tdcSwitch = ControlBindingReader.LoadTdcSwitch(settings.DcsSavedGamesFolder, tdcGuids);
                if (tdcSwitch is { } hat)
                {
                    settings.TdcDeviceGuid = hat.DeviceGuid.ToString();
                    settings.TdcButtonMode = true;
                    settings.TdcBtnUp = hat.Up;
                    settings.TdcBtnDown = hat.Down;
                    settings.TdcBtnLeft = hat.Left;
                    settings.TdcBtnRight = hat.Right;
                    settings.Save();
                }
                else
                {
                    var keyboardSwitch = ControlBindingReader.LoadKeyboardTdcSwitch(settings.DcsSavedGamesFolder);
                    if (keyboardSwitch is { } keys)
                    {
                        settings.TdcKeyboardMode = true;
                        // Each key from the keyboard binding is converted with
                        // DeviceService.DikToVk before it is stored.
                        settings.TdcKeyUp = DeviceService.DikToVk(keys.Up);
                        settings.TdcKeyDown = DeviceService.DikToVk(keys.Down);
                        settings.TdcKeyLeft = DeviceService.DikToVk(keys.Left);
                        settings.TdcKeyRight = DeviceService.DikToVk(keys.Right);
                        settings.Save();
                    }
                }
            }
        }




        // This runs on this thread before the detection below, which edits and saves the same
        // settings object, so a cleared switch can be detected again in the same start.
        ClearStaleBindings();


        // Runs only while no zoom device is saved, which includes the case where
        // ClearStaleBindings has just cleared it.
        if (string.IsNullOrEmpty(settings.ZoomSwitchDeviceGuid))
        {
            var zoomGuids = GetDeviceGuids();
            var autoAcq = ControlBindingReader.LoadAutoAcquisition(settings.DcsSavedGamesFolder, zoomGuids);
            if (autoAcq is { } zoom)
            {
                settings.ZoomSwitchDeviceGuid = zoom.DeviceGuid.ToString();
                settings.ZoomFwdButton = zoom.FwdButton;
                settings.ZoomAftButton = zoom.AftButton;
                settings.ZoomPressButton = zoom.PressButton;
                // A binding without a modifier is stored as -1.
                settings.ZoomFwdModButton = zoom.FwdModifiers.Modifier ?? -1;
                settings.ZoomAftModButton = zoom.AftModifiers.Modifier ?? -1;
                settings.ZoomPressModButton = zoom.PressModifiers.Modifier ?? -1;
                settings.Save();
            }
        }

        // Skipped when either a device binding or a nonzero VisorKey is already set, so a keyboard
        // choice is never overwritten.
        if (string.IsNullOrEmpty(settings.VisorDeviceGuid) && settings.VisorKey == 0)
        {
            var visorGuids = GetDeviceGuids();
            var visorBinding = ControlBindingReader.LoadHelmetVisor(settings.DcsSavedGamesFolder, visorGuids);
            if (visorBinding is { } visor)
            {
                settings.VisorDeviceGuid = visor.DeviceGuid.ToString();
                settings.VisorButton = visor.Button;
                settings.VisorModButton = visor.Modifiers.Modifier ?? -1;
                settings.Save();
            }
        }


        if (string.IsNullOrEmpty(settings.UndesigDeviceGuid) && settings.UndesigKey == 0)
        {
            var undesigGuids = GetDeviceGuids();
            var boatBinding = ControlBindingReader.LoadBoatSwitch(settings.DcsSavedGamesFolder, undesigGuids);
            if (boatBinding is { } undesig)
            {
                settings.UndesigDeviceGuid = undesig.DeviceGuid.ToString();
                settings.UndesigButton = undesig.Button;
                settings.UndesigModButton = undesig.Modifiers.Modifier ?? -1;
                settings.Save();
            }
        }


        // Deploy runs on every start that has a valid game root. Only a Blocked status is
        // reported, and its Detail is appended as the conflicting file.
        if (GamePaths.IsDcsInstallRoot(settings.DcsGameFolder)
            && DisplaySupport.Deploy(settings.DcsGameFolder) is { Kind: DisplaySupport.DisplaySupportStatus.Blocked } displayResult)
            MessageBox.Show(
                "Modern F-15E's display support could not be installed.\n\n"
                + "Both dxgi.dll and d3d11.dll in your DCS bin folder belong to other tools "
                + "(OptiScaler, DLSS Swapper, Streamline or similar). We never replace a file we "
                + "didn't install, so there's no filename left for our display runtime to load under.\n\n"
                + "The SIT still works in 2D. The HMD cue and the VR SIT need one of those two names "
                + "free.\n\n"
                + "To fix it, re-install the other tool under a different proxy name — most support "
                + "several (winmm.dll, dbghelp.dll, ...). Do NOT choose version.dll; that one is ours.\n\n"
                + "Conflicting file:\n" + displayResult.Detail,
                "Modern F-15E — display support blocked",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);


        // Called before the tray starts, so the first-run message and the LastRunVersion update
        // happen before any tray UI.
        string? noticeVersion = GetVersionNotice(settings, firstRun);
        // The 1 ms resolution lasts only as long as the tray loop, and the finally block ends it
        // even if Run throws.
        TimeBeginPeriod(1);
        try
        {
            Application.Run(new TrayContext(settings, vrDeployed, noticeVersion));
        }
        finally
        {
            TimeEndPeriod(1);
        }

        List<Guid> GetDeviceGuids()
        {
            if (deviceGuids == null)
            {
                try
                {
                    // If enumeration throws, an empty list is cached, so later calls do not retry
                    // it.
                    deviceGuids = DeviceService.EnumerateDevices().Select(d => d.InstanceGuid).ToList();
                }
                catch
                {
                    deviceGuids = new List<Guid>();
                }
            }
            return deviceGuids;
        }

        // Clears the zoom, visor and undesignate bindings whose saved GUID parses but is not among
        // the attached devices, and resets their buttons to -1. An empty device list clears
        // nothing, so a failed enumeration never wipes bindings.
        void ClearStaleBindings()
        {
            List<Guid> present;
            try
            {
                present = GetDeviceGuids();
            }
            catch
            {
                return;
            }
            if (present.Count == 0)
                return;

            bool changed = false;
            if (IsUnclaimedGuid(settings.ZoomSwitchDeviceGuid, present))
            {
                settings.ZoomSwitchDeviceGuid = "";
                settings.ZoomFwdButton = -1;
                settings.ZoomAftButton = -1;
                settings.ZoomPressButton = -1;
                changed = true;
            }
            if (IsUnclaimedGuid(settings.VisorDeviceGuid, present))
            {
                settings.VisorDeviceGuid = "";
                settings.VisorButton = -1;
                changed = true;
            }
            if (IsUnclaimedGuid(settings.UndesigDeviceGuid, present))
            {
                settings.UndesigDeviceGuid = "";
                settings.UndesigButton = -1;
                changed = true;
            }
            if (changed)
            {
                // A failed save is ignored. The cleared values still apply to this run's settings
                // object.
                try { settings.Save(); } catch { }
            }
        }
    }




    /// <summary>
    /// Returns true to continue start-up. Outside test mode the gate applies only when the VR mod
    /// is present. Setting WDL_GATE_TEST to a version string forces an update to that version
    /// without calling UpdateChecker.
    /// </summary>
    private static bool PassesUpdateGate(AppSettings settings)
    {

        string? gateTest = Environment.GetEnvironmentVariable("WDL_GATE_TEST");
        bool testMode = !string.IsNullOrWhiteSpace(gateTest);
        if (!testMode && !VrConfigPatcher.IsVrModAvailable())
            return true;



        Version? assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
        string? currentVersion = assemblyVersion != null ? $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}" : null;
        if (currentVersion == null) return true;


        bool updateAvailable;
        string? latestVersion;
        // In normal mode the check is awaited synchronously with 5000 passed to CheckAsync, so
        // start-up waits for it before any window appears.
        if (testMode)
        {
            updateAvailable = true;
            latestVersion = gateTest;
        }
        else
        {
            (updateAvailable, latestVersion) = UpdateChecker.CheckAsync(5000).GetAwaiter().GetResult();
        }
        UpdateService.Record(updateAvailable, latestVersion);
        UpdateInfo info = UpdateService.Evaluate(currentVersion, latestVersion, updateAvailable, settings.HighestSeenVersion);




        // Saved only when Evaluate changed it, and never in test mode, so a forced test version is
        // not kept.
        if (!testMode && settings.HighestSeenVersion != info.MaxSeenVersion)
        {
            settings.HighestSeenVersion = info.MaxSeenVersion;
            try { settings.Save(); } catch { }
        }
        if (!info.ShowUpdateDialog) return true;




        // Whatever button closes the notice, the gate returns false and start-up ends.
        using var dialog = new UpdateNoticeDialog(currentVersion, info.NewVersion ?? "a newer version");
        dialog.ShowDialog();
        return false;
    }



    /// <summary>
    /// Errors are collected instead of stopping at the first one, so every step runs. The result is
    /// 0 only when no step reported anything, and 1 when something did or the folder is not a game
    /// root.
    /// </summary>
    private static int DeployOverlay(string gameFolder)
    {
        if (!GamePaths.IsDcsInstallRoot(gameFolder))
            return 1;


        var errors = new List<string>();
        try
        {

            // A patch failure is recorded as its message, and the verification steps still run.
            VrConfigPatcher.EnsureStereoFloat(gameFolder);
        }
        catch (Exception ex) { errors.Add(ex.Message); }


        errors.AddRange(GamePaths.Verify(gameFolder));
        errors.AddRange(DisplaySupport.Verify(gameFolder));
        // Loads settings here because this mode exits before Main loads its own.
        errors.AddRange(VrSupport.EnsureDeployedAndVerify(AppSettings.Load().EnableVrSupport));


        errors.AddRange(LoaderInstaller.InstallLoaderFiltered(gameFolder));

        return errors.Count == 0 ? 0 : 1;
    }



    /// <summary>
    /// Returns 1 for an invalid folder or when the validator reports any errors.
    /// </summary>
    private static int RemoveOverlay(string gameFolder)
    {
        if (!GamePaths.IsDcsInstallRoot(gameFolder))
            return 1;
        var result = Validator.Validate(gameFolder);
        return result.Errors.Count == 0 ? 0 : 1;
    }




    /// <summary>
    /// On first run it shows the install message. It updates LastRunVersion when it differs, and
    /// returns the current version when VersionRules reports a pending notice, otherwise null.
    /// </summary>
    private static string? GetVersionNotice(AppSettings settings, bool firstRun)
    {
        Version? assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
        // Falls back to an empty string, which is then stored as LastRunVersion when the assembly
        // has no version.
        string? currentVersion = assemblyVersion != null ? $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}" : "";
        if (firstRun)
        {
            MessageBox.Show(
                "Installation complete.\n\n"
                + "Modern F-15E is running in the system tray.",
                "Modern F-15E", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }



        // Evaluated before LastRunVersion is overwritten, so it compares against the previous
        // run's version.
        bool shouldShowToc = VersionRules.IsUpdatePending(firstRun, settings.LastRunVersion, currentVersion);
        if (settings.LastRunVersion != currentVersion)
        {
            settings.LastRunVersion = currentVersion;
            settings.Save();
        }

        return shouldShowToc ? currentVersion : null;
    }

    /// <summary>
    /// True only for non-empty text that parses as a GUID missing from present. Empty or unparsable
    /// text is left alone.
    /// </summary>
    internal static bool IsUnclaimedGuid(string guidText, List<Guid> present)
    {
        return !string.IsNullOrEmpty(guidText) && Guid.TryParse(guidText, out var guid)
            && !present.Contains(guid);
    }
}
