using System.Security.Cryptography;

namespace DcsWebDatalink;

/// <summary>
/// Deploys and restores the F-15E SIT "Situation Awareness" page.
///
/// The legacy files (MFDG_init.lua / materials.lua / AAQ14.lua / WDL_SIT_Label.lua /
/// WDL_SIT_TSD.lua) are no longer written to disk; they are only cleaned up. This class deploys
/// the modified ALR56C_SHK.lua RWR, the only on-disk file still needed.
///
/// Two classes of deployed file [ECHO-006]:
///   OVERWRITE — ALR56C_SHK.lua is a vanilla ED file. The mod replaces it, keeping a namespaced
///               backup so Restore can put the player's original back.
///   ADDITIVE  — nothing at present. AdditiveRels stays empty; the mechanism (DeployFiles /
///               RestoreFiles' delete path) is preserved for any future additive file.
/// </summary>
public static class SaPageInstaller
{
    public const string InitRel = @"Mods\aircraft\F-15E\Cockpit\MFDG\MFDG_init.lua";                 // legacy; cleaned on restore
    public const string SitRel = @"Mods\aircraft\F-15E\Cockpit\MFDG\WDL_SIT\WDL_SIT_Label.lua";     // legacy (Tier-1 label graphic); cleaned on restore
    public const string MaterialsRel = @"Mods\aircraft\F-15E\Cockpit\materials.lua";                 // legacy (fonts + atlases); cleaned on restore
    public const string RwrRel = @"Mods\aircraft\F-15E\Cockpit\Scripts\ALR56C_SHK.lua";
    public const string TpodRel = @"Mods\aircraft\F-15E\Cockpit\Scripts\AAQ14.lua";                  // legacy (AAQ-14 image-correction); cleaned on restore
    public const string TsdRel = @"Mods\aircraft\F-15E\Cockpit\MFDG\WDL_SIT\WDL_SIT_TSD.lua";        // legacy (TSD range/BULLS calibration label); cleaned on restore

    // Files still overwritten on deploy (a backup is kept so Restore can put the player's
    // original back).
    public static readonly string[] OverwriteRels =
    {
        RwrRel,
    };

    // Files dropped in with no backup (restore just deletes them and prunes empty dirs).
    // Empty by design.
    public static readonly string[] AdditiveRels = System.Array.Empty<string>();

    // Overwrite files of earlier installs — never deployed anymore; only migrated back.
    public static readonly string[] LegacyOverwriteRels =
    {
        InitRel, MaterialsRel, TpodRel,
    };

    // Additive files of earlier installs — never deployed anymore; only deleted.
    public static readonly string[] LegacyAdditiveRels =
    {
        SitRel, TsdRel,
    };

    public static IEnumerable<string> AllDeployedRels => OverwriteRels.Concat(AdditiveRels);

    // Source is staged WITHIN the app output. Root = final-mod dir (contains Mods\...).
    public static string ModSourceRoot => Path.Combine(AppContext.BaseDirectory, "mod", "WebDatalink-F15E-SIT");

    // Per-user backup dir (case A: ED folder read-only for non-admin).
    public static string BackupDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DcsWebDatalink", "sa-page-backup");

    /// <summary>
    /// The backup is keyed by file name alone, so two overwrite files with the same name in
    /// different folders would share one backup slot.
    /// </summary>
    static string BackupPathFor(string rel, string backupDir) => Path.Combine(backupDir, Path.GetFileName(rel));

    // True only if this build actually shipped the staged mod (installer did; bare app won't).
    public static bool HasStagedMod => File.Exists(Path.Combine(ModSourceRoot, RwrRel));

    /// <summary>Byte-wise comparison of two whole files (SHA-256).</summary>
    public static bool SameBytes(string a, string b)
    {
        // A missing file on either side counts as different, so an absent destination always reads
        // as changed.
        if (!File.Exists(a) || !File.Exists(b)) return false;
        // Both files are read whole into memory; the hash compare gives the same answer as a byte
        // compare for these small scripts.
        return SHA256.HashData(File.ReadAllBytes(a)).SequenceEqual(SHA256.HashData(File.ReadAllBytes(b)));
    }

    /// <summary>
    /// Back up a file about to be replaced only if it exists and isn't already our mod. A
    /// half-deployed prior install (file already replaced) would otherwise look like a fresh player
    /// original and we'd back up our own mod as "original".
    /// </summary>
    public static bool ShouldBackup(string deployed, string ours) => File.Exists(deployed) && !SameBytes(deployed, ours);

    /// <summary>
    /// Order matters for each overwrite file: the backup must be taken before the copy, or the
    /// player's original is lost.
    /// </summary>
    public static void DeployFiles(string srcRoot, string destRoot, string backupDir)
    {
        // Overwrite files (the RWR): back up the player's original, then copy ours over.
        foreach (var rel in OverwriteRels)
        {
            var src = Path.Combine(srcRoot, rel);
            // With no staged source there is nothing to install, and the destination is not backed
            // up or touched.
            if (!File.Exists(src)) continue;                      // nothing shipped → leave file as-is
            var dest = Path.Combine(destRoot, rel);
            // An existing backup is replaced only when the current file differs from ours, so a
            // rerun over our own copy keeps the first real original.
            if (ShouldBackup(dest, src))
            {
                var bk = BackupPathFor(rel, backupDir);
                Directory.CreateDirectory(backupDir);
                File.Copy(dest, bk, overwrite: true);             // restore just copies it back
            }
            CopyFile(src, dest);                                  // idempotent over a half-deployed install
        }
        // Additive files: copied with no backup — restore just deletes them.
        foreach (var rel in AdditiveRels)
        {
            // CopyFile skips a missing source, so an unshipped additive file is simply not
            // deployed.
            CopyFile(Path.Combine(srcRoot, rel), Path.Combine(destRoot, rel));
        }
    }

    /// <summary>
    /// Restore the player's original SIT page from the backup. Returns true if an overwrite file
    /// is still deployed with no backup to bring back (caller warns).
    /// </summary>
    public static bool RestoreFiles(string srcRoot, string destRoot, string backupDir)
    {
        // Set only when our mod may still be in place with no original to restore; a missing
        // destination or a missing staged source leaves it false.
        bool tampered = false;
        foreach (var rel in OverwriteRels)
        {
            var dest = Path.Combine(destRoot, rel);
            var bk = BackupPathFor(rel, backupDir);
            // A backup wins even if the destination now matches neither ours nor the backup;
            // restore always copies it back.
            if (File.Exists(bk))
            {
                // The backup is deleted after the copy-back so a later deploy takes a fresh backup
                // of whatever is there then.
                CopyFile(bk, dest); File.Delete(bk);               // restore original, clean up
            }
            else if (SameBytes(dest, Path.Combine(srcRoot, rel)))
            {
                tampered = true;
            }
        }
        // Additive files: delete them, then prune the now-empty dir.
        foreach (var rel in AdditiveRels)
        {
            var f = Path.Combine(destRoot, rel);
            if (File.Exists(f)) File.Delete(f);
            var d = Path.GetDirectoryName(f);
            // Only the file's immediate folder is pruned, and only when it is fully empty; parent
            // folders are left alone.
            if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
        }
        return tampered;
    }

    /// <summary>Put back the originals of legacy overwrite files and delete legacy additive files.</summary>
    public static void MigrateToInMemory(string destRoot, string backupDir)
    {
        // Legacy files are never re-deployed; only existing backups are copied back, and a file
        // without a backup stays as it is.
        foreach (var rel in LegacyOverwriteRels)
        {
            var dest = Path.Combine(destRoot, rel);
            var bk = BackupPathFor(rel, backupDir);
            if (File.Exists(bk)) { CopyFile(bk, dest); File.Delete(bk); }
        }
        foreach (var rel in LegacyAdditiveRels)
        {
            var f = Path.Combine(destRoot, rel);
            if (File.Exists(f)) File.Delete(f);
            var d = Path.GetDirectoryName(f);
            // Removes the now-empty folder that held the legacy additive files, but keeps it if it
            // holds any other file or folder.
            if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
        }
    }

    static void CopyFile(string src, string dst) {
        // A missing source is a silent no-op, which lets callers pass paths without checking them
        // first.
        if (!File.Exists(src)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!); File.Copy(src, dst, overwrite: true);
    }

    /// <summary>True when the staged bundle differs from the current Saved-Games mod (or mod not present).</summary>
    public static bool LuaChanged(string gameFolder) =>
        HasStagedMod && LuaChangedCore(ModSourceRoot, gameFolder);

    /// <summary>
    /// Only files this build actually ships are compared; a staged file missing from the game
    /// folder counts as changed.
    /// </summary>
    public static bool LuaChangedCore(string srcRoot, string destRoot) =>
        AllDeployedRels
            .Where(rel => File.Exists(Path.Combine(srcRoot, rel)))
            .Any(rel => !SameBytes(Path.Combine(destRoot, rel), Path.Combine(srcRoot, rel)));

    // Migrates legacy installs, then deploys the staged bundle (also over a half-deployed page).
    // No-op in a bare (non-installed) build.
    public static void Deploy(string gameFolder) {
        // Without the staged bundle nothing runs, not even the legacy migration.
        if (!HasStagedMod) return;
        // Migration runs before deploy so legacy backups are put back before the current files are
        // written.
        MigrateToInMemory(gameFolder, BackupDir);
        DeployFiles(ModSourceRoot, gameFolder, BackupDir);
    }

    // Returns true if a deployed file had no backup to restore (caller warns; restore still ran).
    // Migrates legacy backups first, then restores from the backup. [ECHO-006]
    public static bool Restore(string gameFolder) {
        // Restore needs no staged mod; without it the tampered check cannot trigger, but backups
        // are still copied back.
        MigrateToInMemory(gameFolder, BackupDir);
        return RestoreFiles(ModSourceRoot, gameFolder, BackupDir);
    }
}
