using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using App.HookInstaller;
using DcsWebDatalink;
using Xunit;

namespace App.Tests;

public class OverlayDeployTests
{
    private static readonly string Rwr = SaPageInstaller.RwrRel.Replace('\\', '/');
    private const string Asi = "DCS-FAFO_F15E_40k.asi";

    /// <summary>A fake DCS install: bin/DCS.exe, bin-mt and the player's own SA page script.</summary>
    private static string NewDcsFolder()
    {
        var dcs = TestEnvironment.NewFolder();
        Directory.CreateDirectory(Path.Combine(dcs, "bin-mt"));
        Write(dcs, "bin/DCS.exe", "exe");
        Write(dcs, Rwr, "-- player's RWR");
        return dcs;
    }

    private static void Write(string root, string rel, string text)
    {
        var path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static string Read(string root, string rel) => File.ReadAllText(Path.Combine(root, rel));

    /// <summary>Every file under root as "relative path=content", sorted.</summary>
    private static string[] Files(string root) => Directory.GetFiles(root, "*", SearchOption.AllDirectories)
        .Select(f => f.Substring(root.Length + 1) + "=" + File.ReadAllText(f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

    /// <summary>Runs App.exe under Mono with its own HOME and returns the exit code.</summary>
    private static int RunApp(string home, params string[] args)
    {
        var exe = Path.Combine(Path.GetDirectoryName(typeof(OverlayDeployTests).Assembly.Location)!, "App.exe");
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => $"\"{a}\""))) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var app = Process.Start(start)!;
        app.WaitForExit();
        return app.ExitCode;
    }

    // ── jobs ────────────────────────────────────────────────────────────

    [Fact]
    public void DeployOverlayThenRemoveOverlayLeavesTheFolderAsItWas()
    {
        var home = TestEnvironment.NewFolder();
        var dcs = NewDcsFolder();
        Write(dcs, "bin/dinput8.dll", "foreign loader");
        Write(dcs, "bin/scripts/other.asi", "another mod");
        var before = Files(dcs);

        Assert.Equal(0, RunApp(home, "--deploy-overlay", dcs));
        Assert.Equal(0, RunApp(home, "--deploy-overlay", dcs));
        foreach (var rel in new[] { "bin/version.dll", "bin/dxgi.dll", "bin/dinput8.dll", "bin/scripts/" + Asi, "bin-mt/dinput8.dll", "bin-mt/scripts/" + Asi })
            Assert.True(File.Exists(Path.Combine(dcs, rel)), rel);
        Assert.Equal("stereo=float", Read(dcs, "bin/overlay.cfg").Trim());
        Assert.Equal("foreign loader", Read(dcs, "bin/dinput8.dll.foreign-bak"));

        Assert.Equal(0, RunApp(home, "--remove-overlay", dcs));
        Assert.Equal(before, Files(dcs));

        var notDcs = TestEnvironment.NewFolder();
        Assert.Equal((1, 1), (RunApp(home, "--deploy-overlay", notDcs), RunApp(home, "--remove-overlay", notDcs)));
        Assert.Empty(Directory.GetFileSystemEntries(notDcs));
    }

    [Fact]
    public void UninstallHookRemovesHooksEverywhereAndTheDeployedFiles()
    {
        var home = TestEnvironment.NewFolder();
        var dcs = NewDcsFolder();
        var folders = new[] { "DCS", "DCS.openbeta" }.Select(n => Path.Combine(home, "Saved Games", n)).ToList();
        foreach (var folder in folders)
        {
            Write(folder, "Scripts/Export.lua", "dofile('Tacview.lua')\n");
            HookInstaller2.InstallHookFiles(folder);
        }
        Write(home, ".config/DcsWebDatalink/settings.json", JsonSerializer.Serialize(
            new AppSettings { DcsGameFolder = dcs, DcsSavedGamesFolder = folders[0], EnableVrSupport = true }));
        var before = Files(dcs);
        Assert.Equal(0, RunApp(home, "--deploy-overlay", dcs));
        Assert.True(File.Exists(Path.Combine(home, ".config/DcsWebDatalink/vr/vr.dll")));

        Assert.Equal(0, RunApp(home, "--veloapp-uninstall", "1.0.0"));

        foreach (var folder in folders)
            Assert.Equal(new[] { "Scripts/Export.lua=dofile('Tacview.lua')\n" }, Files(folder));
        Assert.Equal(before, Files(dcs));
        Assert.False(File.Exists(Path.Combine(home, ".config/DcsWebDatalink/vr/vr.dll")));
    }

    [Fact]
    public void CheckAndDeploySkipsWhenNothingIsStaleAndWritesNothingWhileDcsRuns()
    {
        var dcs = NewDcsFolder();
        var savedGames = TestEnvironment.NewFolder();
        HookInstaller.DeployHookFiles(savedGames);
        SaPageInstaller.Deploy(dcs);
        GamePaths.Verify(dcs);
        LoaderInstaller.InstallLoader(dcs);
        var settings = new AppSettings { DcsGameFolder = dcs, DcsSavedGamesFolder = savedGames };
        var current = Files(dcs);

        Assert.True(GameInstaller.CheckAndDeploy(settings));
        Assert.Equal(current, Files(dcs));

        // A stale overlay would ask for the folder; with DCS running it returns before that.
        Write(dcs, "bin/version.dll", "older overlay");
        var stale = Files(dcs);
        var standIn = Path.Combine(TestEnvironment.NewFolder(), "DCS");
        File.Copy("/bin/sleep", standIn);
        using var fakeDcs = Process.Start(new ProcessStartInfo(standIn, "60") { UseShellExecute = false })!;
        try
        {
            Assert.True(SaPage.IsDcsRunning());
            Assert.False(GameInstaller.CheckAndDeploy(settings));
        }
        finally { fakeDcs.Kill(); fakeDcs.WaitForExit(); }
        Assert.Equal(stale, Files(dcs));
        Validator.Validate(dcs);
    }

    [Fact]
    public void DcsFolderDialogRefusesAFolderWithoutDcsExeAndStaysOpen()
    {
        var dcs = NewDcsFolder();
        using var dialog = new DcsFolderDialog(new List<string> { TestEnvironment.NewFolder() });
        var confirm = dialog.Controls.OfType<Button>().Single(b => b.Text == "Confirm");
        var steps = new Queue<Action>(new Action[]
        {
            () => confirm.PerformClick(),   // shows the refusal; the next tick answers it
            () => Application.OpenForms.Cast<Form>().Single(f => f.Text == "Modern F-15E").Close(),
            () => { Assert.True(dialog.Visible); dialog.Controls.OfType<TextBox>().Single().Text = dcs; confirm.PerformClick(); },
            () => dialog.Close(),
        });
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) => { if (steps.Count > 0) steps.Dequeue()(); };
        timer.Start();

        Assert.Equal(DialogResult.OK, dialog.ShowDialog());
        Assert.Equal(dcs, dialog.SelectedFolder);
    }

    // ── rules ───────────────────────────────────────────────────────────

    [Fact]
    public void DisplaySupportTakesAFreeProxyNameAndNeverAForeignFile()
    {
        var dcs = NewDcsFolder();
        Assert.Equal(DisplaySupport.DisplaySupportStatus.Deployed, DisplaySupport.Deploy(dcs).Kind);
        Assert.Equal(DisplaySupport.DisplaySupportStatus.Current, DisplaySupport.Deploy(dcs).Kind);

        var second = NewDcsFolder();
        Write(second, "bin/dxgi.dll", "OptiScaler");
        Assert.Equal(Path.Combine(second, "bin", "d3d11.dll"), DisplaySupport.Deploy(second).Detail);
        Assert.Empty(DisplaySupport.Revert(second));
        Assert.Equal(new[] { "bin/DCS.exe=exe", "bin/dxgi.dll=OptiScaler", Rwr + "=-- player's RWR" }, Files(second));

        Write(second, "bin/d3d11.dll", "DLSS Swapper");
        var blocked = DisplaySupport.Deploy(second);
        Assert.Equal(DisplaySupport.DisplaySupportStatus.Blocked, blocked.Kind);
        Assert.Contains(Path.Combine(second, "bin", "dxgi.dll"), blocked.Detail);
        Assert.Contains(Path.Combine(second, "bin", "d3d11.dll"), blocked.Detail);
        Assert.Single(DisplaySupport.Verify(second));
    }

    [Fact]
    public void LoaderInstallerBacksUpAForeignLoaderOnceAndPutsItBack()
    {
        var dcs = NewDcsFolder();
        Write(dcs, "bin/dinput8.dll", "foreign loader");
        Write(dcs, "bin-mt/scripts/" + LoaderInstaller.ScriptFileNames[0], "old asi");
        Assert.Equal(InstallState.NotFound, LoaderInstaller.GetInstallState(dcs));

        Assert.Empty(LoaderInstaller.InstallLoader(dcs));
        Assert.Empty(LoaderInstaller.InstallLoader(dcs));
        Assert.Equal("foreign loader", Read(dcs, "bin/dinput8.dll.foreign-bak"));
        Assert.False(File.Exists(Path.Combine(dcs, "bin-mt/scripts", LoaderInstaller.ScriptFileNames[0])));
        Assert.Equal(InstallState.Installed, LoaderInstaller.GetInstallState(dcs));
        Write(dcs, "bin/scripts/" + Asi, "other build");
        Assert.Equal(InstallState.DifferentVersion, LoaderInstaller.GetInstallState(dcs));

        Assert.Empty(LoaderInstaller.UninstallLoader(dcs));
        Assert.Equal(new[] { "bin/DCS.exe=exe", "bin/dinput8.dll=foreign loader", Rwr + "=-- player's RWR" }, Files(dcs));
    }

    [Fact]
    public void LantirnInstallerKeepsAForeignLoaderAndRemovesTheLegacyAsi()
    {
        var dcs = NewDcsFolder();
        Write(dcs, "bin/dinput8.dll", "foreign loader");
        Write(dcs, "bin/scripts/" + Lantirn40kInstaller.LegacyAsiNames[0], "old asi");
        Assert.Equal(ArtifactState.Missing, Lantirn40kInstaller.LantirnState(dcs));

        Assert.Single(Lantirn40kInstaller.DeployMod(dcs), m => m.Contains(Lantirn40kInstaller.ForeignLoaderNote));
        Assert.Empty(Lantirn40kInstaller.DeployBlocking(dcs));
        Assert.Equal("foreign loader", Read(dcs, "bin/dinput8.dll"));
        Assert.Equal(ArtifactState.Current, Lantirn40kInstaller.LantirnState(dcs));
        Write(dcs, "bin-mt/scripts/" + Asi, "other build");
        Assert.Equal(ArtifactState.Stale, Lantirn40kInstaller.LantirnState(dcs));

        Assert.Empty(Lantirn40kInstaller.RemoveMod(dcs));
        Assert.Equal(new[] { "bin/DCS.exe=exe", "bin/dinput8.dll=foreign loader", Rwr + "=-- player's RWR" }, Files(dcs));
    }

    [Fact]
    public void SaPageInstallerBacksUpTheOriginalOnceRestoresItAndMigratesLegacyFiles()
    {
        var src = TestEnvironment.NewFolder();
        Write(src, Rwr, "-- our SA page");
        var dcs = NewDcsFolder();
        var backups = TestEnvironment.NewFolder();

        SaPageInstaller.DeployFiles(src, dcs, backups);
        SaPageInstaller.DeployFiles(src, dcs, backups);
        Assert.Equal(("-- our SA page", "-- player's RWR"), (Read(dcs, Rwr), Read(backups, "ALR56C_SHK.lua")));
        Assert.False(SaPageInstaller.RestoreFiles(src, dcs, backups));
        Assert.Equal("-- player's RWR", Read(dcs, Rwr));
        Assert.Empty(Directory.GetFiles(backups));

        // Ours in place with no backup left: restore reports it.
        Write(dcs, Rwr, "-- our SA page");
        Assert.True(SaPageInstaller.RestoreFiles(src, dcs, backups));

        Write(backups, "materials.lua", "-- player's materials");
        Write(dcs, SaPageInstaller.MaterialsRel.Replace('\\', '/'), "-- our materials");
        Write(dcs, SaPageInstaller.SitRel.Replace('\\', '/'), "-- our label");
        SaPageInstaller.MigrateToInMemory(dcs, backups);
        Assert.Equal("-- player's materials", Read(dcs, SaPageInstaller.MaterialsRel.Replace('\\', '/')));
        Assert.False(Directory.Exists(Path.GetDirectoryName(Path.Combine(dcs, SaPageInstaller.SitRel.Replace('\\', '/')))));
        Assert.Empty(Directory.GetFiles(backups));
    }

    [Fact]
    public void ValidatorRunsEveryStepAndCollectsTheirErrors()
    {
        var dcs = NewDcsFolder();
        Assert.Empty(GamePaths.Verify(dcs));
        DisplaySupport.Deploy(dcs);
        Write(SaPageInstaller.BackupDir, "ALR56C_SHK.lua", "-- player's RWR");
        Write(dcs, "bin/dinput8.dll.foreign-bak", "foreign loader");
        // Directories where the restore and the loader restore want to put files back.
        File.Delete(Path.Combine(dcs, Rwr));
        Directory.CreateDirectory(Path.Combine(dcs, Rwr, "x"));
        Directory.CreateDirectory(Path.Combine(dcs, "bin/dinput8.dll/x"));

        var result = Validator.Validate(dcs);

        Assert.Equal(2, result.Errors.Count);
        Assert.Contains(result.Errors, e => e.Contains("dinput8.dll"));
        Assert.Equal(new[] { "bin/DCS.exe=exe", "bin/dinput8.dll.foreign-bak=foreign loader" }, Files(dcs));
        File.Delete(Path.Combine(SaPageInstaller.BackupDir, "ALR56C_SHK.lua"));
        Assert.Empty(BackupControlIndex.CleanupExportBackupsIfInactive());
        Assert.False(Directory.Exists(SaPageInstaller.BackupDir));
    }

    [Fact]
    public void DeployStatusJudgesEachArtifactAndTrayLineSumsThemUp()
    {
        var dcs = NewDcsFolder();
        var savedGames = TestEnvironment.NewFolder();
        var settings = new AppSettings { DcsGameFolder = dcs, DcsSavedGamesFolder = savedGames };
        var status = DeployStatus.Check(settings);
        Assert.Equal((ArtifactState.Missing, ArtifactState.Stale, ArtifactState.Missing, ArtifactState.Missing),
            (status.Overlay, status.Lua, status.Hook, status.Lantirn));

        GamePaths.Verify(dcs);
        Lantirn40kInstaller.DeployMod(dcs);
        HookInstaller.DeployHookFiles(savedGames);
        Write(dcs, "bin/version.dll", "older overlay");
        status = DeployStatus.Check(settings);
        Assert.Equal((ArtifactState.Stale, ArtifactState.Stale, ArtifactState.Current, ArtifactState.Current),
            (status.Overlay, status.Lua, status.Hook, status.Lantirn));

        settings.SaPageEnabled = false;
        Assert.Equal(ArtifactState.NotShipped, DeployStatus.Check(settings).Overlay);
        Assert.Equal("DCS files: not configured", DeployStatus.Check(new AppSettings()).TrayLine);

        var current = new DeployStatus(ArtifactState.Current, ArtifactState.Current, ArtifactState.Current, ArtifactState.NotShipped, true);
        Assert.Equal("DCS files: up to date", current.TrayLine);
        Assert.Equal("DCS files: needs repair", (current with { Lua = ArtifactState.Missing, DcsRunning = false }).TrayLine);
        Assert.Equal("DCS files: update pending — close DCS", (current with { Overlay = ArtifactState.Stale }).TrayLine);
    }

    [Fact]
    public void HookInstallerKeepsOneCurrentEntryAndDeactivateCommentsItOut()
    {
        var savedGames = TestEnvironment.NewFolder();
        var settings = new AppSettings { DcsSavedGamesFolder = savedGames };
        Write(savedGames, "Scripts/Export.lua", "dofile('Tacview.lua')\ndofile(lfs.writedir()..'Scripts/WebDatalink_Export.lua')\ndofile('Scripts/ModernF15E_Export.lua')\n");
        Write(savedGames, "Scripts/WebDatalink_Export.lua", "-- legacy");

        HookInstaller.DeployHookFiles(savedGames);
        Assert.Equal(new[] { "dofile('Tacview.lua')", HookInstaller.ExportLuaEntry }, File.ReadAllLines(Path.Combine(savedGames, "Scripts/Export.lua")));
        Assert.False(File.Exists(Path.Combine(savedGames, "Scripts/WebDatalink_Export.lua")));
        Assert.Equal(ArtifactState.Current, HookInstaller.HookStale(settings));

        Write(savedGames, "Scripts/Export.lua", "dofile('Scripts/ModernF15E_Export.lua')\n");
        Assert.Equal(ArtifactState.Stale, HookInstaller.HookStale(settings));

        HookInstaller.DeployHookFiles(savedGames);
        HookInstaller.DeactivateHookFiles(savedGames);
        Assert.Equal(new[] { "Scripts/Export.lua=-- " + HookInstaller.ExportLuaEntry + Environment.NewLine }, Files(savedGames));
        Assert.Equal(ArtifactState.Missing, HookInstaller.HookStale(settings));
    }
}
