using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Security.Cryptography;

namespace DcsWebDatalink;

/// <summary>
/// Deploys and maintains the bundled DCS hook and export Lua files in the DCS Saved Games folders,
/// and keeps the Export.lua entry that loads the export script in place.
/// </summary>
public static class HookInstaller
{
    /// <summary>
    /// Deployed file names are the shared key for staleness checks, legacy cleanup and
    /// deactivation; renaming one without adding the old name as a legacy constant leaves the old
    /// copies behind.
    /// </summary>
    internal const string HookFileName = "ModernF15E-hook.lua";
    private const string HookResourceKey = "DcsWebDatalink.Resources.hook.lua";
    internal const string ExportFileName = "ModernF15E_Export.lua";
    private const string ExportResourceKey = "DcsWebDatalink.Resources.export.lua";
    /// <summary>
    /// Matched as a substring, so any Export.lua line naming the export script counts as ours,
    /// including hand-edited or commented-out lines.
    /// </summary>
    internal const string ExportLuaMarker = "ModernF15E_Export.lua";
    /// <summary>
    /// Must contain ExportLuaMarker: EnsureExportLuaEntry strips every line with the marker and
    /// then appends this line, and ExportEntryStale tests for it verbatim, so any edit here marks
    /// every existing install stale once.
    /// </summary>
    internal const string ExportLuaEntry = "pcall(function() local lfs=require('lfs'); dofile(lfs.writedir()..'Scripts/ModernF15E_Export.lua') end)";
    // Legacy filenames, still recognized so an upgrading client cleans up after itself.
    internal const string LegacyHookFileName = "DCS-Web-Datalink-hook.lua";
    internal const string LegacyExportFileName = "WebDatalink_Export.lua";
    internal const string LegacyExportMarker = "WebDatalink_Export.lua";

    /// <summary>DCS folders under Saved Games, one per installed branch (stable, OpenBeta, ...).</summary>
    internal static readonly string[] KnownDcsFolders = ["DCS", "DCS.openbeta", "DCS.release", "DCS.server"];

    /// <summary>Marker written once first-run setup has completed, even when no hook was installed.</summary>
    internal static readonly string MarkerFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DcsWebDatalink", "hook-installed");

    /// <summary>True until first-run setup has completed once.</summary>
    public static bool IsFirstRun => !File.Exists(MarkerFile);

    /// <summary>
    /// Reports whether the deployed hook and export files in the configured folder are missing,
    /// current, or differ from the copies bundled with this build.
    /// </summary>
    public static ArtifactState HookStale(AppSettings settings)
    {
        // An unset or deleted folder reports NoFolder rather than Missing, so callers can tell
        // "pick a folder" apart from "redeploy".
        string? saved = settings.DcsSavedGamesFolder;
        if (string.IsNullOrEmpty(saved) || !Directory.Exists(saved))
            return ArtifactState.NoFolder;

        string hookDir = Path.Combine(saved, "Scripts", "Hooks");
        string expDir = Path.Combine(saved, "Scripts");
        string hookPath = Path.Combine(hookDir, HookFileName);
        string expPath = Path.Combine(expDir, ExportFileName);
        if (!File.Exists(hookPath) || !File.Exists(expPath))
            return ArtifactState.Missing;

        // Each check hashes the bundled resource and the installed file in full; Missing is
        // settled first because ResourceChanged opens the installed file without an existence
        // check.
        if (HookHasChanged(hookPath) || ExportHasChanged(expPath) || ExportEntryStale(saved))
            return ArtifactState.Stale;

        return ArtifactState.Current;
    }

    private static bool ExportEntryStale(string savedGamesFolder)
    {
        string exportLua = Path.Combine(savedGamesFolder, "Scripts", "Export.lua");
        // No Export.lua at all is stale too: nothing loads the export script until a deploy creates it.
        if (!File.Exists(exportLua)) return true;
        try
        {
            string content = File.ReadAllText(exportLua);
            // Without the current line, whether another entry names us or none does, the export
            // script is not loaded; our own clean entry is not stale.
            return !content.Contains(ExportLuaEntry);
        }
        catch { return false; }
    }

    /// <summary>
    /// Unconditional rewrite of both hook and Export.lua from the bundled copies into the configured folder.
    /// </summary>
    public static bool RepairHook(AppSettings settings)
    {
        string? saved = settings.DcsSavedGamesFolder;
        if (string.IsNullOrEmpty(saved) || !Directory.Exists(saved))
            return false;
        InstallHook(saved);
        return true;
    }

    /// <summary>
    /// Setup-time auto-install: never shows a dialog and never throws. Installs into the most
    /// recently active DCS folder on a first run; the marker is only written when exactly one folder exists.
    /// </summary>
    public static void TryInstallDuringSetup()
    {
        try
        {
            // Returns without doing anything once the marker exists, so setup never overwrites a
            // folder the user chose later.
            if (!IsFirstRun) return;
            var folders = FindDcsFolders();
            if (folders.Count == 0) return;
            InstallHook(folders[0]);
            // With several DCS folders the marker stays unwritten, so the first-run dialog still
            // lets the user confirm which folder is the main one; the install into folders[0] has
            // already redeployed the others.
            if (folders.Count == 1) WriteMarker();
        }
        catch { /* swallow */ }
    }

    /// <summary>
    /// Lets the user pick the Saved Games folder again and installs there, without writing the
    /// first-run marker. Returns false if the dialog is cancelled or no folder is chosen.
    /// </summary>
    public static bool RecoverSavedGamesFolder()
    {
        var scanned = FindDcsFolders();
        using var dialog = new HookInstallDialog(scanned, false);
        if (dialog.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(dialog.SelectedFolder)) return false;
        InstallHook(dialog.SelectedFolder);
        return true;
    }

    /// <summary>First-run installer: always shows the folder-picker dialog</summary>
    public static void RunFirstInstall()
    {
        var scanned = FindDcsFolders();
        using var dialog = new HookInstallDialog(scanned, false);
        // A cancelled dialog still writes the marker, so cancelling the first run is remembered
        // and the dialog does not come back at every start.
        if (dialog.ShowDialog() != DialogResult.OK || dialog.SelectedFolder == null)
        {
            WriteMarker();
            return;
        }

        InstallHook(dialog.SelectedFolder);
        WriteMarker();
        MessageBox.Show(
            $"Hook installed to:\n{Path.Combine(dialog.SelectedFolder, "Scripts", "Hooks", HookFileName)}\n\nModern F-15E is ready to use.",
            "Installation Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void WriteMarker()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerFile)!);
            File.WriteAllText(MarkerFile, DateTime.UtcNow.ToString("O"));
        }
        catch { /* best-effort */ }
    }

    /// <summary>Startup re-sync: redeploy the bundled files to every DCS folder that already has our or the legacy hook, prompt only when nothing is installed</summary>
    public static void UpdateIfChanged()
    {
        var settings = AppSettings.Load();
        var folders = FindDcsFolders();
        // A configured folder that still exists counts as installed even with no hook in it;
        // EnsureDeployedToAll then installs into every detected folder without asking.
        bool anyInstalled = (!string.IsNullOrEmpty(settings.DcsSavedGamesFolder) && Directory.Exists(settings.DcsSavedGamesFolder))
                            || folders.Any(HasOurHookOrLegacy);

        if (anyInstalled)
        {
            EnsureDeployedToAll(folders);
            // folders[0] is the most active install from RankByActivity; clearing SkippedHookHash
            // makes a later prompt apply to the new main folder.
            if (folders.Count > 0 && !string.Equals(settings.DcsSavedGamesFolder, folders[0], StringComparison.OrdinalIgnoreCase))
            {
                // Record the most recently active install as the main folder.
                settings.DcsSavedGamesFolder = folders[0];
                settings.SkippedHookHash = null;
                settings.Save();
            }
            return;
        }

        string bundledHash = GetBundledHash();
        // The skip is tied to the bundled hook's hash, so a build with a changed hook asks again
        // even after a decline.
        if (bundledHash == settings.SkippedHookHash)
            return;

        using var dialog = new HookInstallDialog(folders, true);
        if (dialog.ShowDialog() == DialogResult.OK && dialog.SelectedFolder != null)
        {
            InstallHook(dialog.SelectedFolder);
        }
        else
        {
            settings.SkippedHookHash = bundledHash;
            settings.Save();
        }
    }

    internal static List<string> FindDcsFolders()
    {
        string savedGames = KnownFolders.SavedGames();
        var probes = KnownDcsFolders
            .Select(f => Path.Combine(savedGames, f))
            .Where(Directory.Exists)
            .Select(ProbeVariant)
            .ToList();
        return RankByActivity(probes);
    }

    /// <summary>
    /// Orders variant folders by activity: folders with a dcs.log come first, newest log first;
    /// the rest follow by Logs\ write time, then folder write time, newest first. Ties are broken
    /// ordinally by folder name.
    /// </summary>
    internal static List<string> RankByActivity(IReadOnlyList<VariantProbe> probes)
    {
        // A folder with a dcs.log always ranks above one without, however recent the other's
        // timestamps are; for example, a dcs.log from last year beats a Logs folder touched today.
        var withEvidence =
            probes.Where(p => p.DcsLogUtc.HasValue)
                  .OrderByDescending(p => p.DcsLogUtc!.Value)
                  .ThenBy(p => p.Folder, StringComparer.Ordinal);
        var withoutEvidence =
            probes.Where(p => !p.DcsLogUtc.HasValue)
                  .OrderByDescending(p => p.LogsDirUtc ?? p.FolderUtc ?? DateTime.MinValue)
                  .ThenBy(p => p.Folder, StringComparer.Ordinal);
        // Names are compared ordinally, while other code compares paths OrdinalIgnoreCase; only
        // the order depends on this.
        return [.. withEvidence.Concat(withoutEvidence).Select(p => p.Folder)];
    }

    /// <summary>One stat pass per variant folder. Every probe value is null on failure; never throws.</summary>
    internal static VariantProbe ProbeVariant(string folder)
    {
        DateTime? dcsLog = null, logsDir = null, folderUtc = null;
        try
        {
            string logs = Path.Combine(folder, "Logs");
            string dcsLogPath = Path.Combine(logs, "dcs.log");
            if (File.Exists(dcsLogPath)) dcsLog = File.GetLastWriteTimeUtc(dcsLogPath);
            if (Directory.Exists(logs)) logsDir = Directory.GetLastWriteTimeUtc(logs);
            // An exception on one stat keeps the values read before it, so a probe can be partly
            // filled.
            folderUtc = Directory.GetLastWriteTimeUtc(folder);
        }
        catch { /* access errors on a probe must not disqualify the variant */ }
        return new VariantProbe(folder, dcsLog, logsDir, folderUtc);
    }

    /// <summary>
    /// Classifies the deploy state of one DCS folder: a legacy hook present, or our files missing or
    /// different from the bundled copies, means the files need redeploying; otherwise a stale
    /// Export.lua entry is reported separately.
    /// </summary>
    internal static DeployIssue DiagnoseDeploy(string dcsFolder)
    {
        string hookPath = Path.Combine(dcsFolder, "Scripts", "Hooks", HookFileName);
        string expPath = Path.Combine(dcsFolder, "Scripts", ExportFileName);

        // Any legacy hook forces a full redeploy, since only DeployHookFiles removes legacy
        // artifacts.
        bool ourLegacy = File.Exists(Path.Combine(dcsFolder, "Scripts", "Hooks", LegacyHookFileName));
        bool filesMissingOrStale = ourLegacy
            || !File.Exists(hookPath) || HookHasChanged(hookPath)
            || !File.Exists(expPath) || ExportHasChanged(expPath);
        if (filesMissingOrStale)
            return DeployIssue.FilesMissingOrOutdated;

        // Reached only when both files match the bundle; a stale Export.lua line then still counts
        // for NeedsDeploy.
        return ExportEntryStale(dcsFolder) ? DeployIssue.ExportEntryProblem : DeployIssue.None;
    }

    internal static bool NeedsDeploy(string dcsFolder) =>
        DiagnoseDeploy(dcsFolder) != DeployIssue.None;

    private static bool HasOurHookOrLegacy(string dcsFolder)
    {
        string hooks = Path.Combine(dcsFolder, "Scripts", "Hooks");
        return File.Exists(Path.Combine(hooks, HookFileName)) || File.Exists(Path.Combine(hooks, LegacyHookFileName));
    }

    /// <summary>
    /// Redeploys the bundled files to every given folder that exists and needs a deploy.
    /// Returns the folders actually (re)deployed.
    /// </summary>
    internal static List<string> EnsureDeployedToAll(IEnumerable<string> variantFolders)
    {
        var deployed = new List<string>();
        foreach (var folder in variantFolders)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            if (!NeedsDeploy(folder)) continue;
            // Failures are not caught here: an IOException from one folder stops the loop, and
            // later folders are skipped.
            DeployHookFiles(folder);
            deployed.Add(folder);
        }
        return deployed;
    }

    private static void InstallHook(string dcsFolder)
    {
        // The chosen folder is written first and unconditionally; other folders are redeployed
        // only when they differ, so unchanged installs are not rewritten.
        DeployHookFiles(dcsFolder);
        // Bring the other DCS folders up to date as well.
        EnsureDeployedToAll(FindDcsFolders().Where(f =>
            !string.Equals(f, dcsFolder, StringComparison.OrdinalIgnoreCase)));

        var settings = AppSettings.Load();
        settings.DcsSavedGamesFolder = dcsFolder;
        settings.SkippedHookHash = null;
        settings.Save();
    }

    /// <summary>Shared deploy primitive: copies both bundled files into one variant's Saved Games folder, removing any legacy artifacts</summary>
    public static void DeployHookFiles(string dcsFolder)
    {
        var assembly = Assembly.GetExecutingAssembly();

        string hooksDir = Path.Combine(dcsFolder, "Scripts", "Hooks");
        Directory.CreateDirectory(hooksDir);
        // The null-forgiving operator assumes the resource names match the build's embedded
        // resources; a mismatch throws on CopyTo. File.Create truncates an existing copy.
        using (var hookSrc = assembly.GetManifestResourceStream(HookResourceKey)!)
        using (var hookDest = File.Create(Path.Combine(hooksDir, HookFileName)))
            hookSrc.CopyTo(hookDest);

        string scriptsDir = Path.Combine(dcsFolder, "Scripts");
        Directory.CreateDirectory(scriptsDir);
        using (var exportSrc = assembly.GetManifestResourceStream(ExportResourceKey)!)
        using (var exportDest = File.Create(Path.Combine(scriptsDir, ExportFileName)))
            exportSrc.CopyTo(exportDest);
        // The Export.lua entry is added before legacy cleanup; the two touch lines with different
        // markers, so the order does not change the result.
        EnsureExportLuaEntry(scriptsDir);

        RemoveLegacyArtifacts(scriptsDir);
    }

    /// <summary>Deletes both deployed files and comments out our Export.lua entry</summary>
    public static void DeactivateHookFiles(string dcsFolder)
    {
        try { File.Delete(Path.Combine(dcsFolder, "Scripts", "Hooks", HookFileName)); } catch { }
        try { File.Delete(Path.Combine(dcsFolder, "Scripts", ExportFileName)); } catch { }
        // Comment out our entry so Export.lua does not point at a file that no longer exists.
        string exportLua = Path.Combine(dcsFolder, "Scripts", "Export.lua");
        try
        {
            if (File.Exists(exportLua))
            {
                string content = File.ReadAllText(exportLua);
                // Lines are commented out rather than deleted, keeping the user's Export.lua
                // otherwise untouched; the file is written only if something changed.
                string cleaned = UninstallCleanup.CommentOutLinesWithMarker(content, ExportLuaMarker);
                if (cleaned != content) File.WriteAllText(exportLua, cleaned);
            }
        }
        catch { }
    }

    /// <summary>Deactivates the hook in the configured folder and in every detected DCS folder</summary>
    public static void Deactivate()
    {
        var settings = AppSettings.Load();
        var folders = new List<string>();
        if (!string.IsNullOrEmpty(settings.DcsSavedGamesFolder))
            folders.Add(settings.DcsSavedGamesFolder);
        // The configured folder may lie outside Saved Games, so it is added separately; Distinct
        // avoids deactivating the same folder twice under different casing.
        folders.AddRange(FindDcsFolders());

        foreach (var folder in folders.Distinct(StringComparer.OrdinalIgnoreCase))
            DeactivateHookFiles(folder);
    }

    /// <summary>
    /// Remove both pre-rename artifacts (hook + export script) and the Export.lua lines that reference them.
    /// Runs after the new files are placed.
    /// </summary>
    private static void RemoveLegacyArtifacts(string scriptsDir)
    {
        try { File.Delete(Path.Combine(scriptsDir, "Hooks", LegacyHookFileName)); } catch { }
        try { File.Delete(Path.Combine(scriptsDir, LegacyExportFileName)); } catch { }

        string exportLua = Path.Combine(scriptsDir, "Export.lua");
        try
        {
            if (File.Exists(exportLua))
            {
                string content = File.ReadAllText(exportLua);
                // Legacy lines are removed outright here, while deactivation comments out current
                // ones.
                string cleaned = UninstallCleanup.StripLinesWithMarker(content, LegacyExportMarker);
                if (cleaned != content) File.WriteAllText(exportLua, cleaned);
            }
        }
        catch { }
    }

    private static void EnsureExportLuaEntry(string scriptsDir)
    {
        string exportLua = Path.Combine(scriptsDir, "Export.lua");
        // A write failure is not caught: like the script copies, it fails the deploy, so the
        // caller never records an install that nothing loads.
        if (!File.Exists(exportLua))
        {
            File.WriteAllText(exportLua, ExportLuaEntry + Environment.NewLine);
            return;
        }

        string content = File.ReadAllText(exportLua);
        if (content.Contains(ExportLuaMarker))
        {
            // Replace any existing entry with the one current line instead of stacking a second.
            string stripped = UninstallCleanup.StripLinesWithMarker(content, ExportLuaMarker);
            // Trimming before appending keeps blank lines from building up across repeated
            // deploys.
            File.WriteAllText(exportLua, stripped.TrimEnd() + Environment.NewLine + ExportLuaEntry + Environment.NewLine);
        }
        else
        {
            // The leading newline keeps the entry off the last line of a file that does not
            // end in one.
            File.AppendAllText(exportLua, Environment.NewLine + ExportLuaEntry + Environment.NewLine);
        }
    }

    private static bool HookHasChanged(string installedPath) => ResourceChanged(HookResourceKey, installedPath);
    private static bool ExportHasChanged(string installedPath) => ResourceChanged(ExportResourceKey, installedPath);

    private static bool ResourceChanged(string resourceKey, string installedPath)
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var embeddedStream = assembly.GetManifestResourceStream(resourceKey)!;
        byte[] embeddedHash = SHA256.HashData(embeddedStream);

        using var fileStream = File.OpenRead(installedPath);
        byte[] fileHash = SHA256.HashData(fileStream);

        return !embeddedHash.SequenceEqual(fileHash);
    }

    private static string GetBundledHash()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(HookResourceKey)!;
        byte[] hash = SHA256.HashData(stream);
        // Hex form, so it matches the string stored in SkippedHookHash and compares as plain text.
        return Convert.ToHexString(hash);
    }
}
