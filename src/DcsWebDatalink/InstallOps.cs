using System;
using System.Collections.Generic;
namespace DcsWebDatalink;

/// <summary>
/// Install / remove operations that failure-isolate each sub-component. One component
/// erroring never aborts the others or throws out of the caller.
/// </summary>
public static class InstallOps
{
    /// <summary>
    /// Removes all install-managed components in order: SaPage (incl. revert), the overlay,
    /// the DXGI proxy, then the Lantirn40k mod. Each component errors independently —
    /// failure-isolated.
    /// </summary>
    public static RemoveResult RemoveAll(string gameFolder)
    {
        List<string> errors = new();
        bool leftNoBackup = false;
        // Restore reports failure by throwing, so only it is caught here. If it throws,
        // leftNoBackup stays false and only the message is kept.
        try { leftNoBackup = SaPageInstaller.Restore(gameFolder); }
        catch (Exception ex) { errors.Add(ex.Message); }
        // These run even after a failed restore. Their returned messages are appended in step
        // order.
        errors.AddRange(OverlayInstaller.RemoveOverlay(gameFolder));
        errors.AddRange(DxgiInstaller.RemoveDxgi(gameFolder));
        errors.AddRange(Lantirn40kInstaller.RemoveMod(gameFolder));
        return new RemoveResult(errors, leftNoBackup);
    }

    /// <summary>Outcome of <see cref="RemoveAll"/>: per-component error messages plus whether the
    /// SaPage restore left no backup.</summary>
    public readonly record struct RemoveResult(List<string> Errors, bool LeftNoBackup);
}
