using System.Diagnostics;

namespace DcsWebDatalink;

/// <summary>Looks up the running DCS game process (named DCS or DCS_mt).</summary>
public static class SaPage
{
    /// <summary>Process names of the DCS game, searched in this order.</summary>
    private static readonly string[] DcsProcessNames = ["DCS", "DCS_mt"];

    /// <summary>True when a DCS game process is running; false also when the lookup fails.</summary>
    public static bool IsDcsRunning() => DcsProcessId() != null;

    /// <summary>
    /// The process id of the first DCS game process found (as <see cref="HealthCheck"/> looks it
    /// up: DCS first, then DCS_mt), or null when none runs or the lookup fails.
    /// </summary>
    public static int? DcsProcessId()
    {
        Process[] procs = Array.Empty<Process>();
        try
        {
            procs = DcsProcessNames.SelectMany(Process.GetProcessesByName).ToArray();
            return procs.FirstOrDefault()?.Id;
        }
        catch { return null; }
        finally { foreach (var p in procs) p.Dispose(); }
    }
}
