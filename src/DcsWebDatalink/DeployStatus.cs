using App.HookInstaller;
namespace DcsWebDatalink;

/// <summary>
/// Does what's installed in the DCS folder match what this build would install? Holds one verdict per
/// artifact plus whether DCS is running, so a drift while DCS runs reads as "update pending".
/// </summary>
public sealed record DeployStatus(ArtifactState Overlay, ArtifactState Lua, ArtifactState Hook,
    ArtifactState Lantirn, bool DcsRunning)
{
    /// <summary>
    /// Only Missing and Stale count as drift. NotShipped, NoFolder and Current never do.
    /// </summary>
    private static bool IsDrift(ArtifactState s) => s is ArtifactState.Missing or ArtifactState.Stale;

    public bool AnyStale => IsDrift(Overlay) || IsDrift(Lua) || IsDrift(Hook) || IsDrift(Lantirn);

    /// <summary>Tray's aggregate DCS-files line: not configured / up to date / needs repair / update pending.</summary>
    public string TrayLine => (Overlay, Hook) switch
    {
        (ArtifactState.NoFolder, ArtifactState.NoFolder) => "DCS files: not configured",
        _ when !AnyStale => "DCS files: up to date",
        _ when !DcsRunning => "DCS files: needs repair",
        _ => "DCS files: update pending — close DCS",
    };

    /// <summary>
    /// Classifies all four artifacts and probes whether DCS is running.
    /// </summary>
    public static DeployStatus Check(AppSettings settings)
    {
        // When something drifted, TrayLine uses this to pick "update pending" over "needs repair".
        var dcsRunning = SaPage.IsDcsRunning();

        ArtifactState overlay, lua, lantirn;
        // With the SA page off, all three are NotShipped whatever the folder holds, so they never
        // count as drift.
        if (!settings.SaPageEnabled)
            overlay = lua = lantirn = ArtifactState.NotShipped;
        else if (!GamePaths.IsDcsInstallRoot(settings.DcsGameFolder))
            overlay = lua = lantirn = ArtifactState.NoFolder;
        else
        {
            overlay = OverlayState(settings.DcsGameFolder);
            lua = LuaState(settings.DcsGameFolder);
            lantirn = Lantirn40kInstaller.LantirnState(settings.DcsGameFolder);
        }

        // The hook is judged outside the SA page and folder checks, so it can drift even when the
        // other three are NotShipped or NoFolder.
        var hook = HookInstaller.HookStale(settings);

        return new DeployStatus(overlay, lua, hook, lantirn, dcsRunning);
    }

    /// <summary>
    /// Compares bin/version.dll in the game folder with the embedded overlay.
    /// </summary>
    private static ArtifactState OverlayState(string gameFolder)
    {
        // NotShipped rather than Missing, so a build without the overlay reports no drift for it.
        if (!OverlayInstaller.HasEmbeddedOverlay) return ArtifactState.NotShipped;   // dev build
        var target = Path.Combine(gameFolder, "bin", "version.dll");
        if (!File.Exists(target)) return ArtifactState.Missing;
        return OverlayInstaller.OverlayChanged(target) ? ArtifactState.Stale : ArtifactState.Current;
    }

    /// <summary>
    /// Compares the installed cockpit script with the staged mod's copy.
    /// </summary>
    private static ArtifactState LuaState(string gameFolder)
    {
        if (!SaPageInstaller.HasStagedMod) return ArtifactState.NotShipped;          // dev build
        if (!File.Exists(Path.Combine(gameFolder, "Mods\\aircraft\\F-15E\\Cockpit\\Scripts\\ALR56C_SHK.lua")))
            return ArtifactState.Missing;
        return SaPageInstaller.LuaChanged(gameFolder)
            ? ArtifactState.Stale : ArtifactState.Current;
    }

}
