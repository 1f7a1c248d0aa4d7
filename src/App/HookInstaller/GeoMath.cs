/*
 * Stateless great-circle helpers; each method converts its degree inputs to radians itself.
 */
using System;

namespace App.HookInstaller;

/// <summary>
/// Great-circle geometry on latitude/longitude given in degrees.
/// </summary>
public static class GeoMath
{
    public static double InitialBearing(double lat1, double lon1, double lat2, double lon2)
    {
        double l1 = lat1 * Math.PI / 180.0, l2 = lat2 * Math.PI / 180.0;
        double dLon = (lon2 - lon1) * Math.PI / 180.0;
        double y = Math.Sin(dLon) * Math.Cos(l2);
        double x = Math.Cos(l1) * Math.Sin(l2) - Math.Sin(l1) * Math.Cos(l2) * Math.Cos(dLon);
        // Atan2 gives -180..180; adding 360 then taking % 360 maps it to [0, 360), e.g. a due-west
        // -90 becomes 270.
        return (Math.Atan2(y, x) * 180.0 / Math.PI + 360.0) % 360.0;
    }

    /// Haversine distance in nm.
    public static double HaversineDistance(double lat1, double lon1, double lat2, double lon2)
    {
        const double Re = 6880.13; // Earth diameter in NM
        double l1 = lat1 * Math.PI / 180.0, l2 = lat2 * Math.PI / 180.0;
        double dLat = (lat2 - lat1) * Math.PI / 180.0, dLon = (lon2 - lon1) * Math.PI / 180.0;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(l1) * Math.Cos(l2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Clamping to 1 keeps rounding from pushing Asin out of range and returning NaN for
        // near-antipodal points.
        return Re * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }

    /// Wrap angle to (-180, 180].
    public static double NormalizeAngle180(double d)
    {
        // C# % keeps the dividend's sign: -190 stays -190 here, then the next checks add 360 to
        // give 170.
        d = d % 360.0;
        if (d > 180) d -= 360;
        if (d <= -180) d += 360;
        return d;
    }
}
