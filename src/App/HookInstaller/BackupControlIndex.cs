using System;
using System.Collections.Generic;
using System.IO;
using DcsWebDatalink;

namespace App.HookInstaller;

/// <summary>The per-user backup folder of the SA page (SaPageInstaller.BackupDir).</summary>
public static class BackupControlIndex
{
    /// <summary>Deletes the backup folder once no backup file is left in it.</summary>
    public static List<string> CleanupExportBackupsIfInactive()
    {
        var errors = new List<string>();
        try
        {
            var dir = SaPageInstaller.BackupDir;
            if (Directory.Exists(dir) && !Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any())
                Directory.Delete(dir, true);
        }
        catch (Exception ex) { errors.Add(ex.Message); }
        return errors;
    }
}
