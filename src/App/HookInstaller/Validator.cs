using System;
using System.Collections.Generic;
using DcsControls;
using DcsWebDatalink;

namespace App.HookInstaller;

public static class Validator
{
    /// <summary>
    /// Removes all mods for joystick and script modification.
    /// Reports whether a deployed file had no backup to restore, along with any errors collected.
    /// </summary>
    public static ValidationResult Validate(string mpath)
    {
        var errors = new List<string>();
        var removedFromBackup = false;

        // Try backup restore for joystick.lua and lomac.lua
        try
        {
            removedFromBackup = SaPageInstaller.Restore(mpath);
        }
        catch (Exception ex)
        {
            // A throwing restore is recorded as an error and leaves removedFromBackup false, so
            // the revert and uninstall steps below still run.
            errors.Add(ex.Message);
        }

        // Always attempt cfg/script removal (also catches installs without backup)
        errors.AddRange(GamePaths.RevertCfgModifications(mpath));
        errors.AddRange(DisplaySupport.Revert(mpath));

        // This cleanup takes no game path, unlike the other steps.
        errors.AddRange(BackupControlIndex.CleanupExportBackupsIfInactive());

        errors.AddRange(LoaderInstaller.UninstallLoader(mpath));

        // An empty error list means no step reported a problem; the flag is true only when the
        // restore returned true.
        return new ValidationResult(errors, removedFromBackup);
    }

    /// <summary>The result of a removal operation.</summary>
    public readonly record struct ValidationResult(
        List<string> Errors,
        bool LeftNoBackup
    );
}
