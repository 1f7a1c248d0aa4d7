/*
 * Tests deploying, checking and removing the files the app places in a DCS game folder and in
 * saved-games folders. A minimal game folder holds bin/DCS.exe, an empty bin-mt and the player's
 * own SA page script, and Files flattens a tree into sorted "path=content" strings, so a whole
 * folder can be compared before and after. Command-line jobs run App.exe under Mono with a
 * temporary HOME and are judged by exit code and the files left behind. Rule tests call the
 * installers directly and check their status values, returned messages and backups.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using App.HookInstaller;
using DcsWebDatalink;
using Xunit;
using DcsHookInstaller = DcsWebDatalink.HookInstaller;

namespace App.Tests;

public class OverlayDeployTests
{
    /// <summary>
    /// RwrRel uses backslashes; they become forward slashes for Linux paths and for comparison with
    /// Files entries.
    /// </summary>
    private static readonly string Rwr = SaPageInstaller.RwrRel.Replace('\\', '/');
    private static readonly string PlayerRwr = Rwr + "=-- player's RWR";
    /// <summary>
    /// The expected tree after an uninstall when a foreign dinput8.dll was present: the executable,
    /// that loader back under its own name, and the player's script.
    /// </summary>
    private static readonly string[] OnlyForeignLoader = { "bin/DCS.exe=exe", "bin/dinput8.dll=foreign loader", PlayerRwr };
    private const string Asi = "DCS-FAFO_F15E_40k.asi";

    /// <summary>A fake DCS install: bin/DCS.exe, bin-mt and the player's own SA page script.</summary>
    private static string NewDcsFolder()
    {
        var dcs = TestEnvironment.NewFolder();
        // bin-mt is created empty; Files lists only files, so it does not appear in snapshots.
        Directory.CreateDirectory(Path.Combine(dcs, "bin-mt"));
        Write(dcs, "bin/DCS.exe", "exe");
        Write(dcs, Rwr, "-- player's RWR");
        return dcs;
    }

    private static void Write(string root, string rel, string text)
    {
        // Relative paths may use backslashes and are turned into forward slashes before use.
        var path = Path.Combine(root, rel.Replace('\\', '/'));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static string Read(string root, string rel) => File.ReadAllText(Path.Combine(root, rel.Replace('\\', '/')));

    /// <summary>Every file under root as "relative path=content", sorted.</summary>
    private static string[] Files(string root) => Directory.GetFiles(root, "*", SearchOption.AllDirectories)
        .Select(f => f.Substring(root.Length + 1) + "=" + File.ReadAllText(f)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Runs App.exe under Mono with its own HOME and returns the exit code.</summary>
    private static int RunApp(string home, params string[] args)
    {
        // App.exe is expected next to the test assembly.
        var exe = Path.Combine(AppContext.BaseDirectory, "App.exe");
        // Every argument, the exe first, is quoted, so paths with spaces stay single arguments.
        var start = new ProcessStartInfo("mono", string.Join(" ", args.Prepend(exe).Select(a => $"\"{a}\""))) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        // Enables Mono's path mapping for the whole process.
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var app = Process.Start(start)!;
        // Blocks until the program exits, so its files are all written before the caller looks.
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
        // The snapshot is taken before the SA page is put in place, so removal must also bring
        // back the player's script from the backup.
        var before = Files(dcs);
        // The SA page as a start deploys it: ours in place, the player's original backed up.
        var backupDir = Path.Combine(home, ".config/DcsWebDatalink/sa-page-backup");
        Write(backupDir, "ALR56C_SHK.lua", "-- player's RWR");
        Write(dcs, Rwr, "-- our SA page");

        // Deploying twice must succeed both times; the second run finds everything already in
        // place.
        Assert.Equal((0, 0), (RunApp(home, "--deploy-overlay", dcs), RunApp(home, "--deploy-overlay", dcs)));
        // The overlay goes into both bin and bin-mt.
        foreach (var rel in new[] { "bin/version.dll", "bin/dxgi.dll", "bin/scripts/" + Asi, "bin-mt/dinput8.dll", "bin-mt/scripts/" + Asi })
            Assert.True(File.Exists(Path.Combine(dcs, rel)), rel);
        Assert.Equal("stereo=float", Read(dcs, "bin/overlay.cfg").Trim());
        // The foreign dinput8.dll in bin is kept aside as .foreign-bak.
        Assert.Equal("foreign loader", Read(dcs, "bin/dinput8.dll.foreign-bak"));

        Assert.Equal(0, RunApp(home, "--remove-overlay", dcs));
        // Removal restores the exact tree, including the other mod's .asi and the foreign loader.
        Assert.Equal(before, Files(dcs));
        // The emptied backup folder is deleted as well.
        Assert.False(Directory.Exists(backupDir));

        var notDcs = TestEnvironment.NewFolder();
        // A folder without bin/DCS.exe makes both jobs exit with 1 and write nothing into it.
        Assert.Equal((1, 1), (RunApp(home, "--deploy-overlay", notDcs), RunApp(home, "--remove-overlay", notDcs)));
        Assert.Empty(Directory.GetFileSystemEntries(notDcs));
    }

    [Fact]
    public void UninstallHookRemovesHooksEverywhereAndTheDeployedFiles()
    {
        var home = TestEnvironment.NewFolder();
        var dcs = NewDcsFolder();
        var before = Files(dcs);
        // Two saved-games folders under the home; the settings name only the first.
        var folders = new[] { "DCS", "DCS.openbeta" }.Select(n => Path.Combine(home, "Saved Games", n)).ToList();
        foreach (var folder in folders)
        {
            // Each Export.lua starts with one unrelated dofile line that must survive.
            Write(folder, "Scripts/Export.lua", "dofile('Tacview.lua')\n");
            HookInstaller2.InstallHookFiles(folder);
        }
        // VR support is on, so the deploy also writes vr.dll under the config folder.
        Write(home, ".config/DcsWebDatalink/settings.json", JsonSerializer.Serialize(
            new AppSettings { DcsGameFolder = dcs, DcsSavedGamesFolder = folders[0], EnableVrSupport = true }));
        Write(home, ".config/DcsWebDatalink/hook-installed", "");
        var vrDll = Path.Combine(home, ".config/DcsWebDatalink/vr/vr.dll");
        Assert.Equal(0, RunApp(home, "--deploy-overlay", dcs));
        Assert.True(File.Exists(vrDll));

        // Uninstall strips the hook from both folders, the one not in the settings too, leaving
        // only the original Export.lua, and reverts the game folder.
        Assert.Equal(0, RunApp(home, "--veloapp-uninstall", "1.0.0"));
        Assert.All(folders, f => Assert.Equal(new[] { "Scripts/Export.lua=dofile('Tacview.lua')\n" }, Files(f)));
        Assert.Equal(before, Files(dcs));
        Assert.False(File.Exists(vrDll));
        Assert.False(File.Exists(Path.Combine(home, ".config/DcsWebDatalink/hook-installed")));

        // A later install puts the hook back.
        Assert.Equal(0, RunApp(home, "--veloapp-install", "1.0.0"));
        // At least one saved-games folder has the hook script again.
        Assert.Contains(folders, f => File.Exists(Path.Combine(f, "Scripts/Hooks", HookInstaller2.HookScriptName)));
    }

    [Fact]
    public void CheckAndDeploySkipsWhenNothingIsStaleAndWritesNothingWhileDcsRuns()
    {
        var dcs = NewDcsFolder();
        var savedGames = TestEnvironment.NewFolder();
        // Everything is deployed first, so nothing is stale.
        DcsHookInstaller.DeployHookFiles(savedGames);
        SaPageInstaller.Deploy(dcs);
        GamePaths.Verify(dcs);
        LoaderInstaller.InstallLoader(dcs);
        var settings = new AppSettings { DcsGameFolder = dcs, DcsSavedGamesFolder = savedGames };
        var current = Files(dcs);
        // With everything current, CheckAndDeploy returns true and leaves the folder unchanged.
        Assert.True(GameInstaller.CheckAndDeploy(settings));
        Assert.Equal(current, Files(dcs));

        // A stale overlay would ask for the folder first; with DCS running it returns before that.
        Write(dcs, "bin/version.dll", "older overlay");
        var stale = Files(dcs);
        var standIn = Path.Combine(TestEnvironment.NewFolder(), "DCS");
        // A copy of the sleep binary named DCS gives a process of that name for up to 60 seconds.
        File.Copy("/bin/sleep", standIn);
        using var fakeDcs = Process.Start(new ProcessStartInfo(standIn, "60") { UseShellExecute = false })!;
        try
        {
            // Confirms the detection sees that process before relying on it.
            Assert.True(SaPage.IsDcsRunning());
            // With DCS running, CheckAndDeploy returns false before touching anything.
            Assert.False(GameInstaller.CheckAndDeploy(settings));
        }
        finally { fakeDcs.Kill(); fakeDcs.WaitForExit(); }
        // The stale file is still there, unchanged.
        Assert.Equal(stale, Files(dcs));
        Validator.Validate(dcs);
    }

    [Fact]
    public void DcsFolderDialogRefusesAFolderWithoutDcsExeAndStaysOpen()
    {
        var dcs = NewDcsFolder();
        using var dialog = new DcsFolderDialog(new List<string> { TestEnvironment.NewFolder() });
        // Confirm is found by its text.
        var confirm = dialog.Controls.OfType<Button>().Single(b => b.Text == "Confirm");
        var stayedOpen = false;
        // Run one per 500 ms tick: confirm the empty folder, which is refused; then record whether
        // the dialog is still open, type the game folder and confirm again; then close if anything
        // is still open.
        var steps = new Queue<Action>(new Action[]
        {
            () => confirm.PerformClick(),
            () => { stayedOpen = dialog.Visible; dialog.Controls.OfType<TextBox>().Single().Text = dcs; confirm.PerformClick(); },
            () => dialog.Close(),
        });
        // Mono does not re-enter a timer's Tick, so the refusal message is answered by a second timer.
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        // Closes the refusal message by its title.
        closer.Tick += (_, _) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Modern F-15E")?.Close();
        using var timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += (_, _) => { if (steps.Count > 0) steps.Dequeue()(); };
        closer.Start();
        timer.Start();
        // The dialog ends with OK, stayed open after the refusal, and reports the folder typed in.
        Assert.Equal((DialogResult.OK, true, dcs), (dialog.ShowDialog(), stayedOpen, dialog.SelectedFolder));
    }

    // ── rules ───────────────────────────────────────────────────────────

    [Fact]
    public void DisplaySupportTakesAFreeProxyNameAndNeverAForeignFile()
    {
        var dcs = NewDcsFolder();
        // A first deploy reports Deployed, a second Current.
        Assert.Equal(DisplaySupport.DisplaySupportStatus.Deployed, DisplaySupport.Deploy(dcs).Kind);
        Assert.Equal(DisplaySupport.DisplaySupportStatus.Current, DisplaySupport.Deploy(dcs).Kind);

        var other = NewDcsFolder();
        Write(other, "bin/dxgi.dll", "OptiScaler");
        // A foreign dxgi.dll is left alone, and the proxy goes to the next free name,
        // bin/d3d11.dll, which Detail reports.
        Assert.Equal(Path.Combine(other, "bin", "d3d11.dll"), DisplaySupport.Deploy(other).Detail);
        Assert.Empty(DisplaySupport.Revert(other));
        // Revert removes only its own proxy; the foreign dxgi.dll stays.
        Assert.Equal(new[] { "bin/DCS.exe=exe", "bin/dxgi.dll=OptiScaler", PlayerRwr }, Files(other));

        Write(other, "bin/d3d11.dll", "DLSS Swapper");
        var blocked = DisplaySupport.Deploy(other);
        Assert.Equal(DisplaySupport.DisplaySupportStatus.Blocked, blocked.Kind);
        // With both names taken by foreign files the result is Blocked, and Detail lists the two
        // paths separated by a newline.
        Assert.Equal(Path.Combine(other, "bin", "dxgi.dll") + "\n" + Path.Combine(other, "bin", "d3d11.dll"), blocked.Detail);
        // Verify reports one entry for the blocked state.
        Assert.Single(DisplaySupport.Verify(other));
    }

    [Fact]
    public void LoaderInstallerBacksUpAForeignLoaderOnceAndPutsItBack()
    {
        var dcs = NewDcsFolder();
        Write(dcs, "bin/dinput8.dll", "foreign loader");
        Write(dcs, "bin-mt/scripts/" + LoaderInstaller.ScriptFileNames[0], "old asi");
        // A foreign loader and an old bin-mt script do not count as an install.
        Assert.Equal(InstallState.NotFound, LoaderInstaller.GetInstallState(dcs));

        // Two installs return no messages at all.
        Assert.Empty(LoaderInstaller.InstallLoader(dcs).Concat(LoaderInstaller.InstallLoader(dcs)));
        // The backup still holds the foreign loader after the second install, so it was taken only
        // once.
        Assert.Equal("foreign loader", Read(dcs, "bin/dinput8.dll.foreign-bak"));
        // The old script in bin-mt/scripts is removed.
        Assert.False(File.Exists(Path.Combine(dcs, "bin-mt/scripts", LoaderInstaller.ScriptFileNames[0])));
        Assert.Equal(InstallState.Installed, LoaderInstaller.GetInstallState(dcs));
        Write(dcs, "bin/scripts/" + Asi, "other build");
        // A different .asi in bin/scripts makes the state DifferentVersion.
        Assert.Equal(InstallState.DifferentVersion, LoaderInstaller.GetInstallState(dcs));

        Assert.Empty(LoaderInstaller.UninstallLoader(dcs));
        // Uninstall puts the foreign loader back and leaves nothing else.
        Assert.Equal(OnlyForeignLoader, Files(dcs));
    }

    [Fact]
    public void LantirnInstallerKeepsAForeignLoaderAndRemovesTheLegacyAsi()
    {
        var dcs = NewDcsFolder();
        Write(dcs, "bin/dinput8.dll", "foreign loader");
        Write(dcs, "bin/scripts/" + Lantirn40kInstaller.LegacyAsiNames[0], "old asi");
        // A legacy .asi alone does not make the mod count as present.
        Assert.Equal(ArtifactState.Missing, Lantirn40kInstaller.LantirnState(dcs));

        // Deploying beside a foreign loader returns exactly one message, the foreign-loader note.
        Assert.Single(Lantirn40kInstaller.DeployMod(dcs), m => m.Contains(Lantirn40kInstaller.ForeignLoaderNote));
        Assert.Empty(Lantirn40kInstaller.DeployBlocking(dcs));
        Assert.Equal(ArtifactState.Current, Lantirn40kInstaller.LantirnState(dcs));
        Write(dcs, "bin-mt/scripts/" + Asi, "other build");
        // A changed .asi in bin-mt/scripts makes the state Stale.
        Assert.Equal(ArtifactState.Stale, Lantirn40kInstaller.LantirnState(dcs));

        Assert.Empty(Lantirn40kInstaller.RemoveMod(dcs));
        // Removal also takes away the legacy .asi.
        Assert.Equal(OnlyForeignLoader, Files(dcs));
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
        // Two deploys leave ours in place and the player's original in the backup; the second
        // deploy did not replace that backup with ours.
        Assert.Equal(("-- our SA page", "-- player's RWR"), (Read(dcs, Rwr), Read(backups, "ALR56C_SHK.lua")));
        // Restoring with a backup present returns false, and the tree and the emptied backup
        // folder are as before.
        Assert.False(SaPageInstaller.RestoreFiles(src, dcs, backups));
        Assert.Equal(new[] { "bin/DCS.exe=exe", PlayerRwr }, Files(dcs));
        Assert.Empty(Directory.GetFiles(backups));

        // Ours in place with no backup left: restore reports it.
        Write(dcs, Rwr, "-- our SA page");
        Assert.True(SaPageInstaller.RestoreFiles(src, dcs, backups));

        Write(backups, "materials.lua", "-- player's materials");
        // Our materials file and label file are in place, and the player's materials file is in
        // the backup.
        Write(dcs, SaPageInstaller.MaterialsRel, "-- our materials");
        Write(dcs, SaPageInstaller.SitRel, "-- our label");
        SaPageInstaller.MigrateToInMemory(dcs, backups);
        // Migration puts the player's materials file back.
        Assert.Equal("-- player's materials", Read(dcs, SaPageInstaller.MaterialsRel));
        // The label file's folder is removed.
        Assert.False(Directory.Exists(Path.GetDirectoryName(Path.Combine(dcs, SaPageInstaller.SitRel.Replace('\\', '/')))));
        Assert.Empty(Directory.GetFiles(backups));
    }

    [Fact]
    public void ValidatorRunsEveryStepAndCollectsTheirErrors()
    {
        var dcs = NewDcsFolder();
        GamePaths.Verify(dcs);
        DisplaySupport.Deploy(dcs);
        // A player's backup that restore will try to put back.
        Write(SaPageInstaller.BackupDir, "ALR56C_SHK.lua", "-- player's RWR");
        Write(dcs, "bin/dinput8.dll.foreign-bak", "foreign loader");
        // A file where the SA page's folder belongs, and a folder where the loader goes back.
        Directory.Delete(Path.GetDirectoryName(Path.Combine(dcs, Rwr))!, true);
        Write(dcs, Path.GetDirectoryName(Rwr)!, "not a folder");
        // bin/dinput8.dll becomes a folder, which blocks putting the foreign loader back.
        Directory.CreateDirectory(Path.Combine(dcs, "bin/dinput8.dll/x"));

        var result = Validator.Validate(dcs);
        // Both blocked restores are reported, the loader's second, while the run goes on past the
        // first failure.
        Assert.Equal(2, result.Errors.Count);
        Assert.Contains("dinput8.dll", result.Errors[1]);
        // Only the blocked files remain; the display proxy that Deploy wrote is gone.
        Assert.Equal(new[] { "bin/DCS.exe=exe", "bin/dinput8.dll.foreign-bak=foreign loader", Path.GetDirectoryName(Rwr) + "=not a folder" }, Files(dcs));
        // The backup that could not go back keeps its folder; once it is gone the folder goes too.
        File.Delete(Path.Combine(SaPageInstaller.BackupDir, "ALR56C_SHK.lua"));
        // With the backup deleted the cleanup reports nothing, and its folder goes too.
        Assert.Empty(BackupControlIndex.CleanupExportBackupsIfInactive());
        Assert.False(Directory.Exists(SaPageInstaller.BackupDir));
    }

    [Fact]
    public void DeployStatusJudgesEachArtifactAndTrayLineSumsThemUp()
    {
        var dcs = NewDcsFolder();
        var savedGames = TestEnvironment.NewFolder();
        var settings = new AppSettings { DcsGameFolder = dcs, DcsSavedGamesFolder = savedGames };
        var s = DeployStatus.Check(settings);
        // In a new game folder the overlay, hook and mod are Missing, and Lua is Stale because the
        // player's own script is there.
        Assert.Equal((ArtifactState.Missing, ArtifactState.Stale, ArtifactState.Missing, ArtifactState.Missing), (s.Overlay, s.Lua, s.Hook, s.Lantirn));

        Write(dcs, "bin/version.dll", "older overlay");
        Lantirn40kInstaller.DeployMod(dcs);
        DcsHookInstaller.DeployHookFiles(savedGames);
        s = DeployStatus.Check(settings);
        // An older version.dll makes the overlay Stale, and the freshly deployed hook and mod are
        // Current.
        Assert.Equal((ArtifactState.Stale, ArtifactState.Stale, ArtifactState.Current, ArtifactState.Current), (s.Overlay, s.Lua, s.Hook, s.Lantirn));
        settings.SaPageEnabled = false;
        // With the SA page off, the overlay counts as NotShipped, while the hook stays Current.
        Assert.Equal((ArtifactState.NotShipped, ArtifactState.Current), (DeployStatus.Check(settings).Overlay, DeployStatus.Check(settings).Hook));
        // Without a game folder the tray line says it is not configured.
        Assert.Equal("DCS files: not configured", DeployStatus.Check(new AppSettings()).TrayLine);

        var current = new DeployStatus(ArtifactState.Current, ArtifactState.Current, ArtifactState.Current, ArtifactState.NotShipped, true);
        Assert.Equal("DCS files: up to date", current.TrayLine);
        // Only the named fields change in each copy: a Missing file with DCS not running asks for
        // repair.
        Assert.Equal("DCS files: needs repair", (current with { Lua = ArtifactState.Missing, DcsRunning = false }).TrayLine);
        // A stale overlay on top of the constructed state shows the close-DCS line.
        Assert.Equal("DCS files: update pending — close DCS", (current with { Overlay = ArtifactState.Stale }).TrayLine);
    }

    [Fact]
    public void HookInstallerKeepsOneCurrentEntryAndDeactivateCommentsItOut()
    {
        var savedGames = TestEnvironment.NewFolder();
        var settings = new AppSettings { DcsSavedGamesFolder = savedGames };
        var exportLua = Path.Combine(savedGames, "Scripts", "Export.lua");
        // Export.lua holds an unrelated line, a legacy entry and an older entry for this app; the
        // legacy script file exists too.
        Write(savedGames, "Scripts/Export.lua", "dofile('Tacview.lua')\ndofile(lfs.writedir()..'Scripts/WebDatalink_Export.lua')\ndofile('Scripts/ModernF15E_Export.lua')\n");
        Write(savedGames, "Scripts/WebDatalink_Export.lua", "-- legacy");
        // Before any deploy the hook counts as Missing.
        Assert.Equal(ArtifactState.Missing, DcsHookInstaller.HookStale(settings));

        DcsHookInstaller.DeployHookFiles(savedGames);
        // Deploying keeps the unrelated line, drops both old entries and appends the current
        // entry.
        Assert.Equal(new[] { "dofile('Tacview.lua')", DcsHookInstaller.ExportLuaEntry }, File.ReadAllLines(exportLua));
        Assert.False(File.Exists(Path.Combine(savedGames, "Scripts", "WebDatalink_Export.lua")));
        Assert.Equal(ArtifactState.Current, DcsHookInstaller.HookStale(settings));

        // An Export.lua that lost the entry (a game update) is stale, and the refresh puts it back.
        File.WriteAllText(exportLua, "dofile('Tacview.lua')\n");
        // EnsureDeployedToAll returns the folders it refreshed, here the one whose entry was gone.
        Assert.Equal(new[] { savedGames }, DcsHookInstaller.EnsureDeployedToAll(new[] { savedGames }));
        Assert.Equal(ArtifactState.Current, DcsHookInstaller.HookStale(settings));

        File.WriteAllText(exportLua, "dofile('Tacview.lua')\ndofile('Scripts/ModernF15E_Export.lua')\n");
        // An older entry instead of the current one counts as Stale.
        Assert.Equal(ArtifactState.Stale, DcsHookInstaller.HookStale(settings));

        DcsHookInstaller.DeactivateHookFiles(savedGames);
        // Deactivating removes the deployed scripts and comments out the entry with "-- ", keeping
        // the unrelated line.
        Assert.Equal(new[] { "Scripts/Export.lua=dofile('Tacview.lua')\n-- dofile('Scripts/ModernF15E_Export.lua')\n" }, Files(savedGames));
    }
}
