using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;
using App.HookInstaller;
using DcsWebDatalink;
using Xunit;

namespace App.Tests;

public class StartupFlowTests
{
    private const string StrayDofile = "dofile(lfs.writedir()..'Scripts/ModernF15E_Export.lua')\n";

    /// <summary>A Saved Games\name folder under home, with a dcs.log written that many hours ago (none when null).</summary>
    private static string SavedGames(string home, string name, int? logHoursAgo = null)
    {
        var folder = Path.Combine(home, "Saved Games", name);
        Directory.CreateDirectory(Path.Combine(folder, "Logs"));
        if (logHoursAgo is { } hours)
        {
            var log = Path.Combine(folder, "Logs", "dcs.log");
            File.WriteAllText(log, "");
            File.SetLastWriteTimeUtc(log, DateTime.UtcNow.AddHours(-hours));
        }
        return folder;
    }

    private static string Marker(string home) => Path.Combine(home, ".config", "DcsWebDatalink", "hook-installed");

    /// <summary>
    /// Runs Velopack's install hook as Velopack does, in its own process: Mono keeps the HOME it
    /// started with, so only a new process finds Saved Games under the given home. No DISPLAY, so
    /// any window would fail the run.
    /// </summary>
    private static int RunInstallHook(string home)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App.exe");
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" --veloapp-install 1.0.0") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        psi.EnvironmentVariables.Remove("DISPLAY");
        using var process = Process.Start(psi)!;
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    // J3: the install hook picks the most recently used folder and refreshes only folders already installed.
    [Fact]
    public void InstallHookGoesToTheMostRecentFolder()
    {
        var home = TestEnvironment.NewFolder();
        var dcs = SavedGames(home, "DCS", logHoursAgo: 5);
        var openBeta = SavedGames(home, "DCS.openbeta", logHoursAgo: 1);
        var release = SavedGames(home, "DCS.release");
        HookInstaller2.InstallHookFiles(release);
        File.WriteAllText(Path.Combine(release, "Scripts", "Export.lua"), StrayDofile);

        Assert.Equal(0, RunInstallHook(home));

        Assert.Equal(HookFolderStatus.Current, HookInstaller2.GetInstallStatus(openBeta));
        Assert.Equal(HookFolderStatus.Current, HookInstaller2.GetInstallStatus(release));
        Assert.False(Directory.Exists(Path.Combine(dcs, "Scripts")));
        Assert.False(File.Exists(Marker(home)));
    }

    // J7: a later start refreshes the saved folder's outdated hook silently and keeps that folder
    // saved while a newer folder without the hook exists.
    [Fact]
    public void LaterStartKeepsTheSavedFolderThatHoldsTheHook()
    {
        var home = TestEnvironment.NewFolder();
        var dcs = SavedGames(home, "DCS", logHoursAgo: 5);
        var openBeta = SavedGames(home, "DCS.openbeta", logHoursAgo: 1);
        HookInstaller2.InstallHookFiles(dcs);
        File.AppendAllText(Path.Combine(dcs, "Scripts", "Hooks", HookInstaller2.HookScriptName), "-- an older build\n");
        var settingsFile = Path.Combine(home, ".config", "DcsWebDatalink", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
        File.WriteAllText(Marker(home), "");
        File.WriteAllText(settingsFile, JsonSerializer.Serialize(
            new AppSettings { AcceptedTermsVersion = "2026-07", LastRunVersion = "1.0.0", DcsSavedGamesFolder = dcs }));

        // Nothing to detect, so nothing saves after the refresh; the telemetry port opens with the tray.
        TelemetryTests.WaitUntilFree(31488);
        var start = new ProcessStartInfo("mono", $"\"{TestEnvironment.ProgramExe}\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        var up = false;
        using (var app = Process.Start(start)!)
        {
            try
            {
                for (var i = 0; i < 240 && !(up = IsListening(31488)); i++) Thread.Sleep(250);
            }
            finally { app.Kill(); app.WaitForExit(); }
        }

        Assert.True(up);
        Assert.Equal(dcs, JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(settingsFile))!.DcsSavedGamesFolder);
        Assert.Equal(HookFolderStatus.Current, HookInstaller2.GetInstallStatus(dcs));
        Assert.False(Directory.Exists(Path.Combine(openBeta, "Scripts")));
    }

    private static bool IsListening(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    // J5: an update once seen keeps gating while the check is offline.
    [Fact]
    public void UpdateGateKeepsGatingOfflineFromHighestSeen()
    {
        Assert.Equal(new UpdateInfo(true, "1.2.0", "1.2.0"), UpdateService.Evaluate("1.0.0", null, false, "1.2.0"));
    }

    // J6, J11: terms are asked again for another terms version; the update notice needs a known, different last version.
    [Fact]
    public void VersionRulesAskAgainOnlyForAnotherVersion()
    {
        Assert.False(VersionRules.IsVersionChanged(" 2026-07 ", "2026-07"));
        Assert.True(VersionRules.IsVersionChanged(null, "2026-07"));
        Assert.True(VersionRules.IsVersionChanged("2026-06", "2026-07"));
        Assert.True(VersionRules.IsUpdatePending(false, "0.9.0", "1.0.0"));
        Assert.False(VersionRules.IsUpdatePending(true, "0.9.0", "1.0.0"));
        Assert.False(VersionRules.IsUpdatePending(false, "", "1.0.0"));
        Assert.False(VersionRules.IsUpdatePending(false, "1.0.0", "1.0.0"));
        Assert.True(VersionRules.IsMissing(""));
        Assert.False(VersionRules.IsMissing("1.0.0"));
    }

    // J7: a later start asks for the hook once per build, and never while the saved folder exists.
    [Fact]
    public void LaterStartAsksForTheHookOncePerBuild()
    {
        // The Saved Games root here is the one Mono started with (see RunInstallHook); it must hold no DCS folder.
        Assert.Empty(HookInstaller2.GetCandidateSavedGamesFolders());
        int prompts = 0;
        using var decline = new System.Windows.Forms.Timer { Interval = 100 };
        decline.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.OfType<HookInstallForm>().ToList()) { prompts++; form.Close(); }
        };
        decline.Start();

        new AppSettings { DcsSavedGamesFolder = TestEnvironment.NewFolder() }.Save();
        HookInstaller2.EnsureHookConfigured();
        Assert.Equal(0, prompts);

        new AppSettings().Save();
        HookInstaller2.EnsureHookConfigured();
        Assert.Equal(1, prompts);
        Assert.False(string.IsNullOrEmpty(AppSettings.Load().SkippedHookHash));
        HookInstaller2.EnsureHookConfigured();
        Assert.Equal(1, prompts);
    }

    // Rules of the install hook: the marker only for one folder without a DCS.server beside it.
    [Fact]
    public void InstallHookMarksOnlyASingleFolderWithoutDcsServer()
    {
        var single = TestEnvironment.NewFolder();
        SavedGames(single, "DCS");
        var withServer = TestEnvironment.NewFolder();
        SavedGames(withServer, "DCS");
        Directory.CreateDirectory(Path.Combine(withServer, "Saved Games", "DCS.server"));

        Assert.Equal(0, RunInstallHook(single));
        Assert.Equal(0, RunInstallHook(withServer));

        Assert.True(File.Exists(Marker(single)));
        Assert.False(File.Exists(Marker(withServer)));
    }

    // Rules of the gate: versions compare as numbers, a lower or unparsable latest never lowers what was seen.
    [Fact]
    public void UpdateGateComparesVersionsAsNumbers()
    {
        Assert.Equal(new UpdateInfo(true, "1.10.0", "1.10.0"), UpdateService.Evaluate("1.9.0", "1.10.0", true, "1.9.5"));
        Assert.Equal(new UpdateInfo(true, "1.2.0", "1.2.0"), UpdateService.Evaluate("1.0.0", "1.1.0", true, "1.2.0"));
        Assert.Equal(new UpdateInfo(true, "1.2.0", "1.2.0"), UpdateService.Evaluate("1.0.0", "garbage", true, "1.2.0"));
        Assert.Equal(new UpdateInfo(false, null, "1.0.0"), UpdateService.Evaluate("1.0.0", "1.0.0", true, null));
        Assert.Equal(new UpdateInfo(false, null, null), UpdateService.Evaluate("1.0.0", "2.0.0", false, null));
    }

    // Branches of the install state: a hand-written dofile is stray, an edited hook is outdated.
    [Fact]
    public void CheckInstallStateTellsLinkedFromOutdated()
    {
        var folder = TestEnvironment.NewFolder();
        var settings = new AppSettings { DcsSavedGamesFolder = folder };
        Assert.Equal(InstallState.NotInstalled, HookInstaller2.CheckInstallState(settings));
        HookInstaller2.InstallHookFiles(folder);
        Assert.Equal(InstallState.Linked, HookInstaller2.CheckInstallState(settings));

        File.WriteAllText(Path.Combine(folder, "Scripts", "Export.lua"), StrayDofile);
        Assert.Equal(InstallState.Outdated, HookInstaller2.CheckInstallState(settings));
        HookInstaller2.InstallHookFiles(folder);
        File.AppendAllText(Path.Combine(folder, "Scripts", "Hooks", HookInstaller2.HookScriptName), "-- edited\n");
        Assert.Equal(InstallState.Outdated, HookInstaller2.CheckInstallState(settings));

        settings.DcsSavedGamesFolder = Path.Combine(folder, "gone");
        Assert.Equal(InstallState.SavedGamesUnknown, HookInstaller2.CheckInstallState(settings));
    }

    // Branches of the folder status: a stray reference alone, or a leftover legacy hook that forces a reinstall.
    [Fact]
    public void GetInstallStatusFlagsStrayReferenceAndLegacyHook()
    {
        var folder = TestEnvironment.NewFolder();
        HookInstaller2.InstallHookFiles(folder);
        File.WriteAllText(Path.Combine(folder, "Scripts", "Export.lua"), StrayDofile);
        Assert.Equal(HookFolderStatus.StrayReference, HookInstaller2.GetInstallStatus(folder));

        HookInstaller2.InstallHookFiles(folder);
        File.WriteAllText(Path.Combine(folder, "Scripts", "Hooks", HookInstaller2.LegacyHookScriptName), "-- old\n");
        Assert.Equal(HookFolderStatus.NeedsInstall, HookInstaller2.GetInstallStatus(folder));
    }
}
