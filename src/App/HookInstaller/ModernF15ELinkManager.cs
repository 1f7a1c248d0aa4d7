/*
 * Installs two embedded Lua scripts, a hook under Scripts/Hooks and an export script under
 * Scripts, into Saved Games subfolders. It keeps a loader line at the top of Scripts/Export.lua
 * and checks installed copies against the embedded resources by SHA-256. The public entry points
 * find candidate folders, order them by recent log activity and pass a chosen folder to
 * SelectFolder, which writes the files, refreshes every other candidate that already has a hook,
 * and stores the folder in AppSettings. A marker file under roaming application data and a stored
 * hash of a declined hook resource decide whether the user is asked again. SavedGamesLocator finds
 * the Saved Games root through the shell and falls back to the user profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace App.HookInstaller;

public static class HookInstaller2
{
    internal const string HookScriptName = "ModernF15E-hook.lua";
    private const string HookResourceName = "DcsWebDatalink.Resources.hook.lua";
    internal const string ExportScriptName = "ModernF15E_Export.lua";
    private const string ExportResourceName = "DcsWebDatalink.Resources.export.lua";
    /// <summary>
    /// Same text as ExportScriptName, but used as the substring that finds, strips and detects
    /// references inside Export.lua.
    /// </summary>
    internal const string ExportFileName = "ModernF15E_Export.lua";
    /// <summary>
    /// HasStrayExportReference matches this text exactly, and EnsureExportLoader prepends it; the
    /// pcall wrapper keeps a Lua error in the export script from escaping into Export.lua.
    /// </summary>
    internal const string ExportLoaderLine = "pcall(function() local lfs=require('lfs'); dofile(lfs.writedir()..'Scripts/ModernF15E_Export.lua') end)";
    internal const string LegacyHookScriptName = "DCS-Web-Datalink-hook.lua";
    internal const string LegacyExportScriptName = "WebDatalink_Export.lua";
    internal const string LegacyExportFileName = "WebDatalink_Export.lua";

    /// <summary>
    /// The order here has no effect, because SortFoldersByRecency reorders whichever of these
    /// exist.
    /// </summary>
    internal static readonly string[] CandidateFolderNames = { "DCS", "DCS.openbeta", "DCS.release" };
    /// <summary>
    /// IsMarkerMissing checks only that the file exists; MarkAsInstalled writes a round-trip UTC
    /// timestamp into it.
    /// </summary>
    internal static readonly string InstalledMarkerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DcsWebDatalink", "hook-installed");

    public static bool IsMarkerMissing
    {
        get { return !File.Exists(InstalledMarkerPath); }
    }

    /// <summary>
    /// Inspects only the folder stored in settings and ignores legacy file names. It returns Linked
    /// only when both scripts hash-match the resources and Export.lua has no stray reference; any
    /// mismatch gives Outdated.
    /// </summary>
    public static InstallState CheckInstallState(DcsWebDatalink.AppSettings settings)
    {
        string? folder = settings.DcsSavedGamesFolder;
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return InstallState.SavedGamesUnknown;

        string hookLua = Path.Combine(folder, "Scripts", "Hooks", HookScriptName);
        string exportLua = Path.Combine(folder, "Scripts", ExportScriptName);
        bool hookInstalled = File.Exists(hookLua);
        bool exportInstalled = File.Exists(exportLua);

        if (!hookInstalled || !exportInstalled)
            return InstallState.NotInstalled;
        // The hashes are computed only after both files are known to exist, because
        // IsResourceDifferent opens the file and would throw on a missing one.
        if (!IsHookOutdated(hookLua) && !IsExportOutdated(exportLua) && !HasStrayExportReference(folder))
            return InstallState.Linked;

        return InstallState.Outdated;
    }

    /// <summary>
    /// Returns true when Scripts/Export.lua refers to the export script
    /// without going through the loader line this installer writes.
    /// </summary>
    private static bool HasStrayExportReference(string savedGamesFolder)
    {
        string exportLua = Path.Combine(savedGamesFolder, "Scripts", "Export.lua");
        if (!File.Exists(exportLua)) return false;
        try
        {
            string content = File.ReadAllText(exportLua);
            // Example: a hand-written dofile of ModernF15E_Export.lua without the pcall line gives
            // true; a file holding the exact loader line gives false. A read error counts as no
            // stray reference.
            return content.Contains(ExportFileName) && !content.Contains(ExportLoaderLine);
        }
        catch { return false; }
    }

    /// <summary>
    /// Reinstalls into the stored folder without a dialog; false leaves the caller to prompt.
    /// </summary>
    public static bool TryUseSavedGamesFolder(DcsWebDatalink.AppSettings settings)
    {
        string? folder = settings.DcsSavedGamesFolder;
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return false;

        SelectFolder(folder);
        return true;
    }

    public static void RefreshInstalledHooks()
    {
        try
        {
            // After the marker exists this returns at once, so the automatic refresh runs only
            // until something marks the install.
            if (!IsMarkerMissing) return;

            List<string> folders = GetCandidateSavedGamesFolders();
            if (folders.Count == 0) return;

            // Installs into the most recent candidate and refreshes any other candidate that
            // already has a hook.
            SelectFolder(folders[0]);
            // Marks only when there is exactly one candidate and no DCS.server folder; otherwise
            // the marker stays missing and this runs again on the next call.
            if (!IsUnambiguousInstall(SavedGamesLocator.GetSavedGamesPath(), folders))
                MarkAsInstalled();
        }
        catch { /* never block startup */ }
    }

    public static bool PromptForSavedGamesFolder()
    {
        using var form = new HookInstallForm(GetCandidateSavedGamesFolders(), false);
        // A cancel or an empty selection returns false with nothing written.
        if (form.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(form.SelectedFolder)) return false;

        SelectFolder(form.SelectedFolder);
        return true;
    }

    public static void InstallWithPrompt()
    {
        using var form = new HookInstallForm(GetCandidateSavedGamesFolders(), false);
        if (form.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(form.SelectedFolder))
        {
            // A cancel still writes the marker, so IsMarkerMissing becomes false although nothing
            // was installed.
            MarkAsInstalled();
            return;
        }

        string selectedFolder = form.SelectedFolder;
        SelectFolder(selectedFolder);
        MarkAsInstalled();

        MessageBox.Show(
            $"Hook installed to:\n{Path.Combine(selectedFolder, "Scripts", "Hooks", HookScriptName)}\n\n" +
            $"Modern F-15E is ready to use.",
            "Installation Complete",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// Sets the install flag so we never prompt again.
    private static void MarkAsInstalled()
    {
        try
        {
            string flagDir = Path.GetDirectoryName(InstalledMarkerPath)!;
            Directory.CreateDirectory(flagDir);
            File.WriteAllText(InstalledMarkerPath, DateTime.UtcNow.ToString("O"));
        }
        catch { /* ignore */ }
    }

    public static void EnsureHookConfigured()
    {
        var settings = DcsWebDatalink.AppSettings.Load();
        List<string> folders = GetCandidateSavedGamesFolders();

        bool knownInstalled = !string.IsNullOrEmpty(settings.DcsSavedGamesFolder)
                              && Directory.Exists(settings.DcsSavedGamesFolder);
        // If a folder is stored or any candidate has a hook under either name, no dialog is shown.
        // Hooked candidates are refreshed, and the most recent one is saved if it differs
        // case-insensitively from the stored folder. When no candidate is hooked, the settings are
        // left alone.
        if (knownInstalled || folders.Any(HasHookFile))
        {
            folders = FilterInstallableFolders(folders);
            if (folders.Count > 0
                && !string.Equals(settings.DcsSavedGamesFolder, folders[0], StringComparison.OrdinalIgnoreCase))
            {
                settings.DcsSavedGamesFolder = folders[0];
                settings.SkippedHookHash = null;
                settings.Save();
            }
            return;
        }

        string skipHash = GetHookResourceHash();
        // The stored hash is the hook resource the user declined, so the dialog returns only when
        // the embedded hook script changes.
        if (skipHash == settings.SkippedHookHash)
            return;

        using var form = new HookInstallForm(folders, true);
        if (form.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(form.SelectedFolder))
        {
            SelectFolder(form.SelectedFolder);
            return;
        }

        // Declining or closing the dialog records the current resource hash.
        settings.SkippedHookHash = skipHash;
        settings.Save();
    }

    /// <summary>
    /// Example: one folder and no DCS.server gives false; two folders gives true; one folder plus a
    /// DCS.server directory gives true.
    /// </summary>
    internal static bool IsUnambiguousInstall(string savedGamesRoot, IReadOnlyList<string> installedFolders)
        => installedFolders.Count != 1
           || Directory.Exists(Path.Combine(savedGamesRoot, "DCS.server"));

    internal static List<string> GetCandidateSavedGamesFolders()
    {
        string dataDir = SavedGamesLocator.GetSavedGamesPath();
        // Only subfolders that exist are returned, newest first.
        return SortFoldersByRecency(CandidateFolderNames
            .Select(name => Path.Combine(dataDir, name))
            .Where(Directory.Exists)
            .Select(GetFolderRecord)
            .ToList());
    }

    /// <summary>
    /// Folders with a dcs.log come first, newest log first; the rest follow,
    /// ordered by the last write time of their Logs folder or of the folder itself.
    /// </summary>
    internal static List<string> SortFoldersByRecency(IReadOnlyList<DcsFolderProbe> candidates)
    {
        var withLog = candidates
            .Where(c => c.DcsLogUtc.HasValue)
            .OrderByDescending(c => c.DcsLogUtc!.Value)
            .ThenBy(c => c.Folder, StringComparer.Ordinal);
        var withoutLog = candidates
            .Where(c => !c.DcsLogUtc.HasValue)
            .OrderByDescending(c => c.LogsDirUtc ?? c.FolderUtc ?? DateTime.MinValue)
            .ThenBy(c => c.Folder, StringComparer.Ordinal);

        return withLog.Concat(withoutLog).Select(c => c.Folder).ToList();
    }

    internal static DcsFolderProbe GetFolderRecord(string folder)
    {
        DateTime? logTime = null;
        DateTime? logsTime = null;
        DateTime? folderTime = null;
        try
        {
            string logsDir = Path.Combine(folder, "Logs");
            string dcsLog = Path.Combine(logsDir, "dcs.log");
            if (File.Exists(dcsLog))
                logTime = File.GetLastWriteTimeUtc(dcsLog);
            if (Directory.Exists(logsDir))
                logsTime = Directory.GetLastWriteTimeUtc(logsDir);
            folderTime = Directory.GetLastWriteTimeUtc(folder);
        }
        catch { }

        return new DcsFolderProbe(folder, logTime, logsTime, folderTime);
    }

    internal static HookFolderStatus GetInstallStatus(string folder)
    {
        string hookLua = Path.Combine(folder, "Scripts", "Hooks", HookScriptName);
        string exportLua = Path.Combine(folder, "Scripts", ExportScriptName);
        // The order matters: a legacy hook or any missing or mismatched file gives NeedsInstall
        // first, so StrayReference is reported only when both scripts are current.
        if (!HasHookFile(folder))
            return HookFolderStatus.NotInstalled;
        // A legacy hook next to a current one still needs a reinstall, since InstallHookFiles
        // deletes the legacy files.
        if (File.Exists(Path.Combine(folder, "Scripts", "Hooks", LegacyHookScriptName))
            || !File.Exists(hookLua) || IsHookOutdated(hookLua)
            || !File.Exists(exportLua) || IsExportOutdated(exportLua))
            return HookFolderStatus.NeedsInstall;
        if (HasStrayExportReference(folder))
            return HookFolderStatus.StrayReference;

        return HookFolderStatus.Current;
    }

    internal static bool IsInstalled(string folder)
    {
        return GetInstallStatus(folder) != default(HookFolderStatus);
    }

    private static bool HasHookFile(string folder)
    {
        // A hook under only the legacy name counts, so FilterInstallableFolders upgrades such
        // folders.
        return File.Exists(Path.Combine(folder, "Scripts", "Hooks", HookScriptName))
               || File.Exists(Path.Combine(folder, "Scripts", "Hooks", LegacyHookScriptName));
    }

    /// <summary>
    /// Despite its name, this rewrites the scripts in every folder that passes. It returns those
    /// folders in input order, so callers taking [0] get the most recent.
    /// </summary>
    internal static List<string> FilterInstallableFolders(IEnumerable<string> folders)
    {
        var installedFolders = new List<string>();

        foreach (string folder in folders)
        {
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder) && IsInstalled(folder))
            {
                InstallHookFiles(folder);
                installedFolders.Add(folder);
            }
        }

        return installedFolders;
    }

    private static void SelectFolder(string selectedFolder)
    {
        // The selected folder is installed even if it had no hook; other candidates are refreshed
        // only if already hooked.
        InstallHookFiles(selectedFolder);
        FilterInstallableFolders(GetCandidateSavedGamesFolders()
            .Where(f => !string.Equals(f, selectedFolder, StringComparison.OrdinalIgnoreCase)));

        // Settings are loaded fresh here, and the skipped hash is cleared because the user has
        // accepted an install.
        var settings = DcsWebDatalink.AppSettings.Load();
        settings.DcsSavedGamesFolder = selectedFolder;
        settings.SkippedHookHash = null;
        settings.Save();
    }

    /// <summary>
    /// File.Create truncates existing copies. Errors while copying the two scripts propagate to the
    /// caller, while the Export.lua and legacy steps swallow their own errors. The null-forgiving
    /// operators assume both resources are embedded.
    /// </summary>
    public static void InstallHookFiles(string folder)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();

        string hooksDir = Path.Combine(folder, "Scripts", "Hooks");
        Directory.CreateDirectory(hooksDir);
        using (Stream resource = assembly.GetManifestResourceStream(HookResourceName)!)
        using (FileStream file = File.Create(Path.Combine(hooksDir, HookScriptName)))
        {
            resource.CopyTo(file);
        }

        string scriptsDir = Path.Combine(folder, "Scripts");
        Directory.CreateDirectory(scriptsDir);
        using (Stream resource = assembly.GetManifestResourceStream(ExportResourceName)!)
        using (FileStream file = File.Create(Path.Combine(scriptsDir, ExportScriptName)))
        {
            resource.CopyTo(file);
        }

        EnsureExportLoader(scriptsDir);
        RemoveLegacyWebDatalink(scriptsDir);
    }

    public static void UninstallHookFiles(string folder)
    {
        // Each deletion is independent, so a missing or locked file does not stop the rest.
        try { File.Delete(Path.Combine(folder, "Scripts", "Hooks", HookScriptName)); }
        catch { }
        try { File.Delete(Path.Combine(folder, "Scripts", ExportScriptName)); }
        catch { }

        string exportLua = Path.Combine(folder, "Scripts", "Export.lua");
        try
        {
            if (File.Exists(exportLua))
            {
                string content = File.ReadAllText(exportLua);
                // Removes every line mentioning the export file name, including the loader line,
                // and writes back only if something changed.
                string cleaned = DcsWebDatalink.UninstallCleanup.StripLinesWithMarker(content, ExportFileName);
                if (cleaned != content)
                    File.WriteAllText(exportLua, cleaned);
            }
        }
        catch { }
    }

    public static void UninstallFromAllFolders()
    {
        var settings = DcsWebDatalink.AppSettings.Load();
        var folders = new List<string>();
        if (!string.IsNullOrEmpty(settings.DcsSavedGamesFolder))
            folders.Add(settings.DcsSavedGamesFolder);
        folders.AddRange(GetCandidateSavedGamesFolders());

        // The stored folder and the candidates may overlap, so duplicates are dropped
        // case-insensitively before each folder is cleaned.
        foreach (string folder in folders.Distinct(StringComparer.OrdinalIgnoreCase))
            UninstallHookFiles(folder);
    }

    private static void RemoveLegacyWebDatalink(string scriptsDir)
    {
        try { File.Delete(Path.Combine(scriptsDir, "Hooks", LegacyHookScriptName)); }
        catch { }
        try { File.Delete(Path.Combine(scriptsDir, LegacyExportScriptName)); }
        catch { }

        string exportLua = Path.Combine(scriptsDir, "Export.lua");
        try
        {
            if (File.Exists(exportLua))
            {
                string content = File.ReadAllText(exportLua);
                // Strips only lines naming the legacy export file and leaves other Export.lua
                // content in place.
                string cleaned = DcsWebDatalink.UninstallCleanup.StripLinesWithMarker(content, LegacyExportFileName);
                if (cleaned != content)
                    File.WriteAllText(exportLua, cleaned);
            }
        }
        catch { }
    }

    /// <summary>
    /// Afterwards the loader line is always the first line of Export.lua. Example:
    /// "dofile(...ModernF15E_Export.lua)\nother()" becomes the loader line plus "other()". The
    /// loader line names the export file, so a rerun strips and re-adds it rather than duplicating
    /// it.
    /// </summary>
    private static void EnsureExportLoader(string scriptsDir)
    {
        string exportLua = Path.Combine(scriptsDir, "Export.lua");
        try
        {
            if (!File.Exists(exportLua))
            {
                File.WriteAllText(exportLua, ExportLoaderLine + Environment.NewLine);
                return;
            }

            string content = File.ReadAllText(exportLua);
            if (content.Contains(ExportFileName))
            {
                string cleaned = DcsWebDatalink.UninstallCleanup.StripLinesWithMarker(content, ExportFileName);
                // TrimStart drops blank lines left where removed lines were at the top.
                File.WriteAllText(exportLua, ExportLoaderLine + Environment.NewLine + cleaned.TrimStart());
            }
            else
            {
                File.WriteAllText(exportLua, ExportLoaderLine + Environment.NewLine + content.TrimStart());
            }
        }
        catch { }
    }

    private static bool IsHookOutdated(string path)
    {
        return IsResourceDifferent(HookResourceName, path);
    }

    private static bool IsExportOutdated(string path)
    {
        return IsResourceDifferent(ExportResourceName, path);
    }

    /// <summary>
    /// Compares full-content SHA-256, so any byte difference, line endings included, counts as
    /// outdated. Opening a missing path throws.
    /// </summary>
    private static bool IsResourceDifferent(string resourceName, string path)
    {
        using Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)!;
        byte[] expected = SHA256.HashData(resource);
        using FileStream file = File.OpenRead(path);
        byte[] actual = SHA256.HashData(file);
        return !expected.SequenceEqual(actual);
    }

    private static string GetHookResourceHash()
    {
        using Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(HookResourceName)!;
        // Hex from Convert.ToHexString is upper-case; it is compared by exact string equality with
        // SkippedHookHash.
        return Convert.ToHexString(SHA256.HashData(resource));
    }
}

/// <summary>
/// Resolves the Saved Games root that GetCandidateSavedGamesFolders combines with the candidate
/// folder names.
/// </summary>
public static class SavedGamesLocator
{
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        in Guid rfid,
        uint dwFlags,
        IntPtr hToken,
        out IntPtr ppszPath);

    private static readonly Guid SavedGames = new Guid("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4");

    public static string GetSavedGamesPath()
    {
        IntPtr path = IntPtr.Zero;
        try
        {
            // A zero HRESULT together with a non-null pointer is treated as success.
            if (SHGetKnownFolderPath(in SavedGames, 0, IntPtr.Zero, out path) == 0 && path != IntPtr.Zero)
            {
                string? result = Marshal.PtrToStringUni(path);
                if (!string.IsNullOrEmpty(result)) return result!;
            }
        }
        catch { /* fall through */ }
        finally
        {
            // The shell allocates the returned string with the COM allocator, so it is freed here
            // even when conversion fails or returns empty.
            if (path != IntPtr.Zero) Marshal.FreeCoTaskMem(path);
        }

        // Used when the shell call fails or returns nothing.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games");
    }
}
