namespace DcsWebDatalink;

/// <summary>
/// Holds the latest live telemetry from DCS (set by <see cref="DcsConnection"/>) and the HMD VR
/// display values, and sorts contacts into the classes the donor coverage logic works with.
/// </summary>
public sealed class ContactClassifier
{
    /// <summary>Broad class of a contact, as far as donor coverage is concerned.</summary>
    public enum ContactClass { Awacs, AirborneRadar, Fighter, Ewr, Ship, Other }

    /// <summary>One telemetry snapshot: the ownship (null outside a mission) and every other unit.</summary>
    public sealed record ContactState(ContactDto? Ownship, IReadOnlyList<ContactDto> Contacts);

    /// <summary>DCS type names of the early-warning aircraft whose radar range follows altitude.</summary>
    private static readonly string[] AirborneRadarTypes = ["E-3A", "E-2C", "A-50", "KJ-2000"];

    /// <summary>
    /// Written by the telemetry thread and read by others; each snapshot is replaced whole, never
    /// changed in place.
    /// </summary>
    private volatile ContactState? latestState;

    /// <summary>The latest telemetry snapshot; null before the first line and after DCS disconnects.</summary>
    public ContactState? LatestState
    {
        get => latestState;
        set => latestState = value;
    }

    /// <summary>HMD VR symbol size (the settings form's Reset value is 0.40).</summary>
    public float HmdVrSize { get; set; } = 0.40f;

    /// <summary>HMD VR text size (the settings form's Reset value is 0.75).</summary>
    public float HmdVrTextSize { get; set; } = 0.75f;

    /// <summary>HMD VR line strength (the settings form's Reset value is 1.00).</summary>
    public float HmdVrLineStrength { get; set; } = 1.00f;

    /// <summary>HMD VR eye: the index of the settings form's eye choice, 0 by default.</summary>
    public int HmdVrEye { get; set; }

    /// <summary>
    /// Classifies a contact by its DCS type levels and name: level1 3 is a ship, level1 2 a ground
    /// unit (early-warning radar candidate); among aircraft (level1 1) a name containing "AWACS"
    /// is a named AWACS, E-3A / E-2C / A-50 / KJ-2000 are airborne radars, and other aeroplanes
    /// (level2 1) are fighters. Anything else, or a missing type, is Other.
    /// </summary>
    public static ContactClass Classify(ContactDto contact)
    {
        var levels = ParseLevels(contact.TypeKey);
        if (levels.Length == 0) return ContactClass.Other;
        var name = contact.Name ?? "";
        switch (levels[0])
        {
            case 3: return ContactClass.Ship;
            case 2: return ContactClass.Ewr;
            case 1:
                if (name.Contains("AWACS", StringComparison.OrdinalIgnoreCase)) return ContactClass.Awacs;
                foreach (var type in AirborneRadarTypes)
                    if (string.Equals(name, type, StringComparison.OrdinalIgnoreCase)) return ContactClass.AirborneRadar;
                return levels.Length > 1 && levels[1] == 1 ? ContactClass.Fighter : ContactClass.Other;
            default:
                return ContactClass.Other;
        }
    }

    /// <summary>
    /// Bearing of a DCS map offset (x north, z east) in degrees clockwise from north, in [0, 360).
    /// </summary>
    public static double BearingFromOffset(double x, double z)
    {
        double deg = Math.Atan2(z, x) * 180.0 / Math.PI;
        if (deg < 0) deg += 360.0;
        // A tiny negative angle rounds up to exactly 360 after the addition.
        return deg >= 360.0 ? 0.0 : deg;
    }

    /// <summary>
    /// The leading integer levels of "l1,l2,l3,l4"; parsing stops at the first level that is not
    /// a number, so a null or malformed key gives an empty array.
    /// </summary>
    private static int[] ParseLevels(string? typeKey)
    {
        if (string.IsNullOrEmpty(typeKey)) return [];
        var parts = typeKey!.Split(',');
        var levels = new List<int>(parts.Length);
        foreach (var part in parts)
        {
            if (!int.TryParse(part.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var level)) break;
            levels.Add(level);
        }
        return levels.ToArray();
    }
}
