/*
 * Decides whether a timestamp is stale. A missing timestamp never is, a future one counts as age
 * zero, and the limit is 10 seconds when wantsSupercruise is true, otherwise 5.
 */
using System;

namespace App.HookInstaller
{
  public static class TimeThresholds
  {
    public const double ShortStaleSeconds = 5.0;
    public const double LongStaleSeconds = 10.0;

    public static bool IsStale(DateTime? updatedUtc, DateTime nowUtc, bool wantsSupercruise)
    {
      if (!updatedUtc.HasValue)
        return false;
      double totalSeconds = (nowUtc - updatedUtc.GetValueOrDefault()).TotalSeconds;
      if (totalSeconds < 0.0)
        totalSeconds = 0.0;
      return !wantsSupercruise ? totalSeconds > ShortStaleSeconds : totalSeconds > LongStaleSeconds;
    }
  }
}
