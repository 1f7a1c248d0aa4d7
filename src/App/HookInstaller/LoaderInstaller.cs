/*
 * Copies two embedded payloads, a dinput8.dll loader and an ASI file, into each existing "bin" and
 * "bin-mt" folder under an install directory, and undoes that on uninstall. Install overwrites the
 * loader after setting aside a differing dinput8.dll once, writes the ASI into scripts\, and
 * deletes the listed old script files. Uninstall puts that set-aside file back, or deletes
 * dinput8.dll only when its SHA-256 matches the embedded loader, then removes the ASI and old
 * files. Each failed file step adds a message to the returned list instead of throwing, so an
 * empty list means no step failed. State checks compare the installed ASI with the embedded one.
 */
using System.Reflection;
using System.Security.Cryptography;

namespace App.HookInstaller;

/// <summary>
/// Deploys the ASI (DCS-FAFO_F15E_40k.asi) into the DCS bin dirs via the
/// dinput8.dll loader, which auto-loads it from scripts\.
/// </summary>
public static class LoaderInstaller
{
    public const string DinputFileName = "dinput8.dll";
    public const string AsiFileName    = "DCS-FAFO_F15E_40k.asi";
    // Old script files at scripts\<file>, removed on install and uninstall.
    public static readonly string[] ScriptFileNames = { "DCS-FAFO_F15E_40k.asi.asi" };
    /// <summary>
    /// A file of this name beside dinput8.dll is what uninstall checks to decide between restoring
    /// it and deleting the loader.
    /// </summary>
    internal const string ForeignBackupFileName = "dinput8.dll.foreign-bak";
    const string LoaderResource = "DcsWebDatalink.Resources.Lantirn40k.dinput8.dll";
    const string AsiResource    = "DcsWebDatalink.Resources.Lantirn40k.asi";
    // Error text that marks a foreign loader; such errors are dropped by InstallLoaderFiltered.
    public const string ForeignLoaderMarker = "belongs to another ASI loader";
    /// <summary>
    /// Missing folders are skipped on install and ignored by state detection; on uninstall the
    /// per-file existence checks make them no-ops.
    /// </summary>
    static readonly string[] BinDirs = { "bin", "bin-mt" };

    /// <summary>
    /// Reads both resources in full on every access just to test presence; false if either is
    /// absent.
    /// </summary>
    public static bool HasEmbeddedResources =>
        ReadEmbedded(LoaderResource) != null
        && ReadEmbedded(AsiResource)  != null;

    /// <summary>
    /// Returns null when the assembly has no resource of that name; every caller treats null as
    /// "nothing to install or compare".
    /// </summary>
    static byte[] ReadEmbedded(string resource)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        if (stream == null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Compares SHA-256 digests of the whole file and the expected bytes; a missing file or null
    /// expected bytes never counts as a match.
    /// </summary>
    static bool FileMatches(string path, byte[] expected)
    {
        if (expected == null || !File.Exists(path)) return false;
        return SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(SHA256.HashData(expected));
    }

    public static List<string> InstallLoader(string installDir)
    {
        var loader = ReadEmbedded(LoaderResource);
        var asi    = ReadEmbedded(AsiResource);
        // A missing resource yields an empty list, the same result as a successful install.
        if (loader == null || asi == null) return new List<string>();
        return WriteLoaderFiles(installDir, loader, asi);
    }

    /// <summary>
    /// Keeps every message except those whose text contains the marker substring.
    /// </summary>
    public static List<string> InstallLoaderFiltered(string installDir) =>
        InstallLoader(installDir)
            .Where(e => !e.Contains(ForeignLoaderMarker))
            .ToList();

    /// <summary>
    /// Loader and ASI steps sit in separate try blocks, so a locked dinput8.dll still lets the ASI
    /// be written; messages are prefixed with the folder name, e.g. "bin-mt\dinput8.dll is in use".
    /// </summary>
    internal static List<string> WriteLoaderFiles(string installDir, byte[] loaderBytes, byte[] asiBytes)
    {
        var errors = new List<string>();
        foreach (var binName in BinDirs)
        {
            var binDir = Path.Combine(installDir, binName);
            if (!Directory.Exists(binDir)) continue;

            // --- dinput8.dll loader ---
            try
            {
                var loaderDst = Path.Combine(binDir, DinputFileName);
                // Example: over a differing dinput8.dll, the first install copies it to the
                // backup; a reinstall finds its own loader matching and copies nothing; a later
                // differing file is overwritten without backup because the first backup already
                // exists and is kept.
                if (File.Exists(loaderDst) && !FileMatches(loaderDst, loaderBytes))
                {
                    // Foreign dinput8.dll — set aside once so uninstall can restore it.
                    var backup = Path.Combine(binDir, ForeignBackupFileName);
                    // The copy shares the try block with the write, so if the copy throws, the
                    // loader is not overwritten.
                    if (!File.Exists(backup)) File.Copy(loaderDst, backup);
                }
                File.WriteAllBytes(loaderDst, loaderBytes);
            }
            catch (IOException)                     { errors.Add($"{Path.GetFileName(binDir)}\\{DinputFileName} is in use — close DCS, then retry."); }
            catch (UnauthorizedAccessException uex) { errors.Add($"{Path.GetFileName(binDir)}\\{DinputFileName}: access denied — {uex.Message}"); }
            catch (Exception ex)                    { errors.Add($"{Path.GetFileName(binDir)}\\{DinputFileName}: {ex.Message}"); }

            // --- ASI (auto-loaded from scripts\ by the dinput8 shim) ---
            try
            {
                var scriptsDir = Path.Combine(binDir, "scripts");
                // Creating an existing folder does nothing, so repeated installs are fine.
                Directory.CreateDirectory(scriptsDir);
                File.WriteAllBytes(Path.Combine(scriptsDir, AsiFileName), asiBytes);
            }
            catch (IOException)                     { errors.Add($"{Path.GetFileName(binDir)}\\scripts\\{AsiFileName} is in use — close DCS, then retry."); }
            catch (UnauthorizedAccessException uex) { errors.Add($"{Path.GetFileName(binDir)}\\scripts\\{AsiFileName}: access denied — {uex.Message}"); }
            catch (Exception ex)                    { errors.Add($"{Path.GetFileName(binDir)}\\scripts\\{AsiFileName}: {ex.Message}"); }

            // Old script files are removed whether or not the two writes above succeeded.
            errors.AddRange(RemoveVersionFiles(binDir, binName));
        }
        return errors;
    }

    /// <summary>
    /// Files that do not exist are skipped without a message; the label is the bare folder name
    /// used as a message prefix.
    /// </summary>
    static List<string> RemoveVersionFiles(string binDir, string binDirLabel)
    {
        var errors = new List<string>();
        foreach (var oldFile in ScriptFileNames)
        {
            var oldPath = Path.Combine(binDir, "scripts", oldFile);
            if (!File.Exists(oldPath)) continue;
            try { File.Delete(oldPath); }
            catch (IOException)                     { errors.Add(binDirLabel + "\\scripts\\" + oldFile + " (old version) is in use — close DCS, then retry."); }
            catch (UnauthorizedAccessException uex) { errors.Add($"{binDirLabel}\\scripts\\{oldFile}: access denied — {uex.Message}"); }
            catch (Exception ex)                    { errors.Add($"{binDirLabel}\\scripts\\{oldFile}: {ex.Message}"); }
        }
        return errors;
    }

    /// <summary>
    /// If the loader resource is missing, loaderBytes is null, so dinput8.dll is never deleted,
    /// though a backup is still restored.
    /// </summary>
    public static List<string> UninstallLoader(string installDir) =>
        RestoreBackupsAndRemove(installDir, ReadEmbedded(LoaderResource));

    internal static List<string> RestoreBackupsAndRemove(string installDir, byte[] loaderBytes)
    {
        var errors = new List<string>();
        foreach (var binName in BinDirs)
        {
            var binDir    = Path.Combine(installDir, binName);
            var loaderDst = Path.Combine(binDir, DinputFileName);
            var backup    = Path.Combine(binDir, ForeignBackupFileName);
            try
            {
                // The move overwrites the current loader and consumes the backup, so a second
                // uninstall deletes dinput8.dll only if it matches the embedded loader.
                if (File.Exists(backup))
                    File.Move(backup, loaderDst, overwrite: true);
                else if (File.Exists(loaderDst) && loaderBytes != null && FileMatches(loaderDst, loaderBytes))
                    File.Delete(loaderDst);
            }
            catch (IOException)                     { errors.Add($"{Path.GetFileName(binDir)}\\{DinputFileName} is in use — close DCS, then retry."); }
            catch (UnauthorizedAccessException uex) { errors.Add($"{Path.GetFileName(binDir)}\\{DinputFileName}: access denied — {uex.Message}"); }
            catch (Exception ex)                    { errors.Add($"{Path.GetFileName(binDir)}\\{DinputFileName}: {ex.Message}"); }

            // Any file with the ASI name is deleted, whatever its content.
            var asiPath = Path.Combine(binDir, "scripts", AsiFileName);
            if (File.Exists(asiPath))
            {
                try { File.Delete(asiPath); }
                catch (IOException)                     { errors.Add($"{Path.GetFileName(binDir)}\\scripts\\{AsiFileName} is in use — close DCS, then retry."); }
                catch (UnauthorizedAccessException uex) { errors.Add($"{Path.GetFileName(binDir)}\\scripts\\{AsiFileName}: access denied — {uex.Message}"); }
                catch (Exception ex)                    { errors.Add($"{Path.GetFileName(binDir)}\\scripts\\{AsiFileName}: {ex.Message}"); }
            }

            errors.AddRange(RemoveVersionFiles(binDir, binName));
        }
        return errors;
    }

    public static bool IsLoaderInstalled(string installDir)
    {
        var loader = ReadEmbedded(LoaderResource);
        var asi    = ReadEmbedded(AsiResource);
        if (loader == null || asi == null) return false;
        var state = DetectInstallState(installDir, asi);
        // A different ASI version still counts as installed; both resources must exist, though
        // only the ASI is compared.
        return state == InstallState.Installed || state == InstallState.DifferentVersion;
    }

    /// <summary>
    /// Aggregated health of our loader install over all present bin dirs.
    /// </summary>
    public static InstallState GetInstallState(string installDir)
    {
        var asi = ReadEmbedded(AsiResource);
        if (asi == null) return InstallState.Unknown;
        return DetectInstallState(installDir, asi);
    }

    /// <summary>
    /// Any present folder lacking dinput8.dll or the ASI returns NotFound at once, even if another
    /// folder is complete; the loader's content is never checked. Example: "bin" complete and
    /// matching, "bin-mt" with a loader but no ASI gives NotFound.
    /// </summary>
    internal static InstallState DetectInstallState(string installDir, byte[] asiBytes)
    {
        var binDirs = BinDirs
            .Select(d => Path.Combine(installDir, d))
            .Where(Directory.Exists)
            .ToList();
        // No bin folders at all reports the same NotFound as an incomplete install.
        if (binDirs.Count == 0) return InstallState.NotFound;

        bool anyForeign = false;
        foreach (var bin in binDirs)
        {
            bool loaderPresent = File.Exists(Path.Combine(bin, DinputFileName));
            string asiPath = Path.Combine(bin, "scripts", AsiFileName);
            if (!loaderPresent || !File.Exists(asiPath)) return InstallState.NotFound;
            if (!FileMatches(asiPath, asiBytes)) anyForeign = true;
            // A leftover old script file marks the install as a different version even when the
            // ASI matches.
            if (ScriptFileNames.Any(f => File.Exists(Path.Combine(bin, "scripts", f)))) anyForeign = true;
        }
        return anyForeign ? InstallState.DifferentVersion : InstallState.Installed;
    }
}
