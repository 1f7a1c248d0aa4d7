using System;
using DcsWebDatalink;

namespace App.HookInstaller;

public static class DonorRangeCalculator
{
    private const double CollocatedDistanceSq = 10000d;
    private const double RadarHorizonFactor = 1.23;
    private const double AewMaxRangeNm = 225d;
    private const double HawkeyeRangeNm = 200d;
    private const double AwacsRangeNm = 200d;
    public const double HeadingToleranceDeg = 45d;
    private const double CollocatedDistance = 100d;
    private const double MinAewAltitudeFt = 10000d;

    /// <summary>Table order is significant: first substring hit wins.</summary>
    private static readonly (string NameContains, double NominalNm)[] FighterRanges = new (string, double)[]
    {
        ("f-15e", 120d), ("f-22", 120d), ("f-35", 120d),
        ("typhoon", 100d),
        ("f/a-18", 80d), ("fa-18", 80d), ("f-16", 80d), ("jf-17", 80d),
    };

    /// <summary>
    /// Ground/naval air-search catalogue; first hit on type key or name fragment wins.
    /// </summary>
    private static readonly SurfaceDonor[] SurfaceDonors = new SurfaceDonor[]
    {
        new(null, "fps-117", 150d),
        new(null, "ticonderog", 150d),
        new(null, "burke", 125d),
        new(null, "cvn", 125d),
        new(null, "stennis", 125d),
        new(null, "forrestal", 100d),
        new(null, "tarawa", 100d),
        new(null, "perry", 75d),
        new("2,16,101,34", "patriot", 125d),
        new("2,16,101,39", "hawk sr", 75d),
        new("2,16,101,360", "irist", 75d),
        new("2,16,101,305", "nasams", 50d),
    };

    /// <summary>DCS search-radar descriptor: class (typekey:N) + entity name fragment + range.</summary>
    private readonly record struct SurfaceDonor(string TypeKey, string NameContains, double RangeNm);

    private static double GetAewCap(ContactDto contact)
    {
        // Null names become empty so the substring checks fall through to the general cap.
        var name = (contact.Name ?? "").ToLowerInvariant();
        // E-2/Hawkeye is capped lower than the other early-warning aircraft.
        return name.Contains("e-2") || name.Contains("hawkeye") ? HawkeyeRangeNm : AewMaxRangeNm;
    }

    /// <summary>Fighter nose-radar range by name; 0 when the type is not listed.</summary>
    private static double GetFighterRange(ContactDto contact)
    {
        var name = contact.Name ?? "";
        foreach (var (fragment, range) in FighterRanges)
            if (name.Contains(fragment, StringComparison.OrdinalIgnoreCase)) return range;
        return 0d;
    }
    private static double GetSurfaceRange(ContactDto contact)
    {
        var name = contact.Name ?? "";
        foreach (var donor in SurfaceDonors)
        {
            // A type-key match and a name match on the same row give the same range, so either hit
            // returns immediately; earlier rows still take priority over later ones.
            if (donor.TypeKey != null && contact.TypeKey == donor.TypeKey) return donor.RangeNm;
            if (donor.NameContains != null && name.Contains(donor.NameContains, StringComparison.OrdinalIgnoreCase)) return donor.RangeNm;
        }
        return 0d;
    }

    public static double GetDonorRange(ContactDto contact)
    {
        return GetDonorRange(contact, ContactClassifier.Classify(contact));
    }

    /// <summary>Same as <see cref="GetDonorRange(ContactDto)"/>, taking a caller-hoisted class.</summary>
    private static double GetDonorRange(ContactDto contact, ContactClassifier.ContactClass cls)
    {
        if (cls == ContactClassifier.ContactClass.Awacs) return AwacsRangeNm; // named AWACS aircraft are fixed at 200nm
        if (cls == ContactClassifier.ContactClass.AirborneRadar)
        {
            // airborne look-down hardware: detection follows altitude (range=k*sqrt(alt)), capped per type
            if (contact.AltitudeFt < MinAewAltitudeFt) return 0d;
            // Radar horizon grows with the square root of altitude: at 25,000 ft, 1.23 * 158.1 =
            // about 194 nm, under both caps; at 36,000 ft it is 233 nm, clipped to 225 (or 200 for
            // an E-2).
            return Math.Min(RadarHorizonFactor * Math.Sqrt(contact.AltitudeFt), GetAewCap(contact));
        }
        if (cls == ContactClassifier.ContactClass.Fighter)
        {
            // fighters: nominal nose-radar range for the type
            return GetFighterRange(contact);
        }
        // everything else: the listed ground/naval air-search sensors
        return GetSurfaceRange(contact);
    }

    // Resolves class + donor range once per contact
    public static PreparedDonor[] PrepareDonors(System.Collections.Generic.IReadOnlyList<ContactDto> donors)
    {
        var prepared = new PreparedDonor[donors.Count];
        for (int i = 0; i < donors.Count; i++)
        {
            var contact = donors[i];
            var cls = ContactClassifier.Classify(contact);
            // Classifying once per donor keeps the class and range consistent with each other and
            // avoids repeating the work for every target checked.
            prepared[i] = new PreparedDonor(contact, cls, GetDonorRange(contact, cls));
        }
        return prepared;
    }

    /// <summary>
    /// This overload prepares donors on every call; callers checking many targets should prepare
    /// once and pass the result.
    /// </summary>
    public static bool IsCoveredByDonors(ContactDto target, System.Collections.Generic.IReadOnlyList<ContactDto> donors) => IsCoveredByDonors(target, PrepareDonors(donors));

    public static bool IsCoveredByDonors(ContactDto target, System.Collections.Generic.IReadOnlyList<PreparedDonor> donors)
    {
        // A target without a position can never be covered, whatever donors exist.
        if (target.Lat is not { } targetLat || target.Lon is not { } targetLon) return false;
        for (int i = 0; i < donors.Count; i++)
        {
            var donor = donors[i].Contact;
            // Donors without a position are skipped rather than ending the search, so later donors
            // can still cover the target.
            if (donor.Lat is not { } donorLat || donor.Lon is not { } donorLon) continue;
            var range = donors[i].RangeNm;
            // A zero range means an unlisted type or an early-warning aircraft below 10,000 ft, so
            // the distance check is skipped entirely.
            if (range <= 0 || GeoMath.HaversineDistance(donorLat, donorLon, targetLat, targetLon) > range) continue;
            // fighter nose radars only cover an arc around the donor's heading
            if (donors[i].DonorClass == ContactClassifier.ContactClass.Fighter)
            {
                // collocated contacts count at any bearing; otherwise the bearing
                // must lie within the heading tolerance of the donor
                var x = target.X - donor.X;
                var z = target.Z - donor.Z;
                // Squared compare against CollocatedDistanceSq (100 squared) avoids a square root;
                // a fighter within 100 units of the target covers it at any bearing, even with no
                // heading.
                if (x * x + z * z <= CollocatedDistanceSq) return true;
                // Outside the collocated radius, a fighter without a heading cannot place the
                // target in its arc and is skipped.
                if (donor.HeadingDeg is not { } heading) continue;
                // Normalizing to -180..180 handles wrap-around: bearing 350 against heading 10
                // gives -20, inside the 45-degree tolerance, not 340.
                if (Math.Abs(GeoMath.NormalizeAngle180(ContactClassifier.BearingFromOffset(x, z) - heading)) > HeadingToleranceDeg) continue;
            }
            // Any single donor covering the target is enough, so the scan stops at the first hit.
            return true;
        }
        return false;
    }

    /// <summary>Per-donor result of <see cref="PrepareDonors"/>, hoisted out of the pair loop.</summary>
    public readonly record struct PreparedDonor(ContactDto Contact, ContactClassifier.ContactClass DonorClass, double RangeNm);
}
