using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace DcsWebDatalink;

/// <summary>
/// Deploys the 40k LANTIRN patch: an ASI loader (dinput8.dll) at the DCS bin
/// root plus DCS-FAFO_F15E_40k.asi in bin-mt/scripts. Deploy and Remove each
/// handle BOTH bins, so neither users nor the in-app updater are expected to
/// know the layout. A dinput8.dll owned by another ASI loader is respected,
/// never overwritten.
/// </summary>
public static class Lantirn40kInstaller
{
    public const string LoaderFileName = "dinput8.dll";
    public const string AsiFileName = "DCS-FAFO_F15E_40k.asi";

    // The payload ships as embedded resources.
    private const string LoaderResourceKey = "DcsWebDatalink.Resources.Lantirn40k.dinput8.dll";
    private const string AsiResourceKey = "DcsWebDatalink.Resources.Lantirn40k.asi";

    // Stale ASI names; remove only the stale copy. Any other .asi left in
    // scripts is another installed mod's business and is never touched.
    public static readonly string[] LegacyAsiNames = { "DCS-FAFO_F15E_40k.asi.asi" };

    // Deployed to both bins: a loader dropped in bin-mt is not guaranteed to
    // be read when DCS is in bin.
    private static readonly string[] BinDirs = { "bin", "bin-mt" };

    /// <summary>
    /// This text is both embedded in the deploy message and matched by DeployBlocking's filter, so
    /// changing it changes both together.
    /// </summary>
    public const string ForeignLoaderNote = "belongs to another ASI loader";

    public static bool HasEmbeddedMod =>
        ResourceBytes(LoaderResourceKey) is not null
        && ResourceBytes(AsiResourceKey) is not null;

    private static byte[]? ResourceBytes(string key)
    {
        // The resource is re-read on every call, with no caching, so each property or method pays
        // a full copy.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(key);
        if (stream is null) return null;
        using var mem = new MemoryStream();
        stream.CopyTo(mem);
        return mem.ToArray();
    }

    private static bool SameBytes(string path, byte[]? expected)
    {
        if (expected is null || !File.Exists(path)) return false;
        // A null expected value yields false, so nothing without a payload is ever taken to be
        // ours. The whole file is read into memory.
        return SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(SHA256.HashData(expected));
    }

    /// <summary>
    /// Deploy to both bins, each best-effort and returning the failures rather
    /// than throwing mid-way: the in-app updater calls this with the game in an
    /// unknown state (maybe running). Returns failures only — empty means every
    /// target step succeeded.
    /// </summary>
    public static List<string> DeployMod(string gameFolder)
    {
        var loader = ResourceBytes(LoaderResourceKey);
        var asi = ResourceBytes(AsiResourceKey);
        // With no embedded payload this returns empty, the same as success. HasEmbeddedMod tells
        // the two cases apart.
        if (loader is null || asi is null) return new List<string>();

        return DeployCore(gameFolder, loader, asi);
    }

    /// <summary>
    /// Deploy via the embedded payload. Returns the failures, leaving out the
    /// notes about a foreign loader that was kept in place.
    /// </summary>
    public static List<string> DeployBlocking(string gameFolder)
    {
        // Foreign-loader notes are filtered out because the ASI is still deployed under that
        // loader. Whatever remains means a file could not be written or deleted.
        return DeployMod(gameFolder).Where(m => !m.Contains(ForeignLoaderNote)).ToList();
    }

    internal static List<string> DeployCore(string gameFolder, byte[] loaderBytes, byte[] asiBytes)
    {
        var failures = new List<string>();
        foreach (string bin in BinDirs)
        {
            string dir = Path.Combine(gameFolder, bin);
            // A missing bin is skipped rather than created. If neither bin exists, the result is
            // an empty list with nothing written.
            if (!Directory.Exists(dir)) continue;

            string loaderPath = Path.Combine(dir, LoaderFileName);
            // An existing loader that differs from ours is treated as foreign and never
            // overwritten. Only an absent or byte-identical dinput8.dll gets written.
            if (File.Exists(loaderPath) && !SameBytes(loaderPath, loaderBytes))
            {
                failures.Add($"{bin}\\{LoaderFileName} {ForeignLoaderNote} — left it in place; "
                           + "the 40k patch was still installed and will load under it.");
            }
            else
            {
                try { File.WriteAllBytes(loaderPath, loaderBytes); }
                catch (IOException) { failures.Add($"{bin}\\{LoaderFileName} is in use — close DCS, then retry."); }
                catch (UnauthorizedAccessException e) { failures.Add($"{bin}\\{LoaderFileName}: access denied — {e.Message}"); }
                catch (Exception e) { failures.Add($"{bin}\\{LoaderFileName}: {e.Message}"); }
            }

            // The ASI step has its own try so that a kept foreign loader or a failed loader write
            // does not stop the ASI from being deployed.
            try
            {
                string scripts = Path.Combine(dir, "scripts");
                Directory.CreateDirectory(scripts);
                File.WriteAllBytes(Path.Combine(scripts, AsiFileName), asiBytes);
            }
            catch (IOException) { failures.Add($"{bin}\\scripts\\{AsiFileName} is in use — close DCS, then retry."); }
            catch (UnauthorizedAccessException e) { failures.Add($"{bin}\\scripts\\{AsiFileName}: access denied — {e.Message}"); }
            catch (Exception e) { failures.Add($"{bin}\\scripts\\{AsiFileName}: {e.Message}"); }

            // Stale copies are deleted after the current ASI is written, so a failed write never
            // leaves scripts without any copy.
            failures.AddRange(DeleteLegacyAsis(dir, bin));
        }
        return failures;
    }

    private static List<string> DeleteLegacyAsis(string dir, string bin)
    {
        var failures = new List<string>();
        foreach (string name in LegacyAsiNames)
        {
            string path = Path.Combine(dir, "scripts", name);
            if (!File.Exists(path)) continue;
            try { File.Delete(path); }
            catch (IOException) { failures.Add($"{bin}\\scripts\\{name} (old version) is in use — close DCS, then retry."); }
            catch (UnauthorizedAccessException e) { failures.Add($"{bin}\\scripts\\{name}: access denied — {e.Message}"); }
            catch (Exception e) { failures.Add($"{bin}\\scripts\\{name}: {e.Message}"); }
        }
        return failures;
    }

    /// <summary>
    /// Removes both artifacts from both bins. The asi is removed
    /// unconditionally (owned by this installer); dinput8.dll is removed only
    /// if it is byte-identical to ours (never someone else's loader).
    /// Legacy-asi deletions are cleanups that must still run when our own
    /// files were already gone. Best-effort; returns failures.
    /// </summary>
    public static List<string> RemoveMod(string gameFolder)
    {
        return RemoveCore(gameFolder, ResourceBytes(LoaderResourceKey));
    }

    internal static List<string> RemoveCore(string gameFolder, byte[]? loaderBytes)
    {
        var failures = new List<string>();
        foreach (string bin in BinDirs)
        {
            // A missing bin needs no check here, because File.Exists returns false and nothing is
            // reported.
            string dir = Path.Combine(gameFolder, bin);
            string loaderPath = Path.Combine(dir, LoaderFileName);
            // Without our own loader bytes, ownership cannot be proven, so the loader is kept.
            if (File.Exists(loaderPath) && loaderBytes is not null && SameBytes(loaderPath, loaderBytes))
            {
                try { File.Delete(loaderPath); }
                catch (IOException) { failures.Add($"{bin}\\{LoaderFileName} is in use — close DCS, then retry."); }
                catch (UnauthorizedAccessException e) { failures.Add($"{bin}\\{LoaderFileName}: access denied — {e.Message}"); }
                catch (Exception e) { failures.Add($"{bin}\\{LoaderFileName}: {e.Message}"); }
            }

            string asiPath = Path.Combine(dir, "scripts", AsiFileName);
            if (File.Exists(asiPath))
            {
                try { File.Delete(asiPath); }
                catch (IOException) { failures.Add($"{bin}\\scripts\\{AsiFileName} is in use — close DCS, then retry."); }
                catch (UnauthorizedAccessException e) { failures.Add($"{bin}\\scripts\\{AsiFileName}: access denied — {e.Message}"); }
                catch (Exception e) { failures.Add($"{bin}\\scripts\\{AsiFileName}: {e.Message}"); }
            }

            failures.AddRange(DeleteLegacyAsis(dir, bin));
        }
        return failures;
    }

    /// <summary>
    /// True when the 40k patch is missing or not the current version. False
    /// when the embedded payload can't be read.
    /// </summary>
    public static bool ModChanged(string gameFolder)
    {
        var loader = ResourceBytes(LoaderResourceKey);
        var asi = ResourceBytes(AsiResourceKey);
        // Unlike LantirnState, this requires both resources, because a deploy without the loader
        // would do nothing.
        if (loader is null || asi is null) return false;
        return StateCore(gameFolder, asi) is ArtifactState.Missing or ArtifactState.Stale;
    }

    public static ArtifactState LantirnState(string gameFolder)
    {
        var asi = ResourceBytes(AsiResourceKey);
        if (asi is null) return ArtifactState.NotShipped;
        return StateCore(gameFolder, asi);
    }

    internal static ArtifactState StateCore(string gameFolder, byte[] asiBytes)
    {
        var binDirs = BinDirs.Select(b => Path.Combine(gameFolder, b))
                             .Where(Directory.Exists)
                             .ToList();
        // With neither bin present there is nowhere to load from, so the result is Missing.
        if (binDirs.Count == 0) return ArtifactState.Missing;

        bool anyByteDiffers = false;
        foreach (var dir in binDirs)
        {
            // Only the loader's presence is checked, not its bytes, so a kept foreign loader still
            // counts as installed.
            bool loaderOk = File.Exists(Path.Combine(dir, LoaderFileName));
            var asiPath = Path.Combine(dir, "scripts", AsiFileName);

            // A bin missing either artifact means the mod does not load from
            // it — report Missing regardless of the other bin or of legacy
            // cleanup state. Half an installation is not a partial Install.
            if (!loaderOk || !File.Exists(asiPath)) return ArtifactState.Missing;
            // Only the ASI is compared with the payload, because the loader may legitimately
            // belong to someone else.
            if (!SameBytes(asiPath, asiBytes)) anyByteDiffers = true;
            // Legacy ASI copies mean Install has cleanup to do — forces Stale.
            if (LegacyAsiNames.Any(n => File.Exists(Path.Combine(dir, "scripts", n))))
                anyByteDiffers = true;
        }

        return anyByteDiffers ? ArtifactState.Stale : ArtifactState.Current;
    }

}
