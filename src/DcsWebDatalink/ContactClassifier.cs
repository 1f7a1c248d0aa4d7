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

    /// <summary>The latest telemetry snapshot, replaced whole; null before the first line and after DCS disconnects.</summary>
    public ContactState? LatestState { get; set; }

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
        var levels = (contact.TypeKey ?? "").Split(',');
        switch (levels[0])
        {
            case "3": return ContactClass.Ship;
            case "2": return ContactClass.Ewr;
            case "1":
                var name = contact.Name ?? "";
                if (name.Contains("AWACS", StringComparison.OrdinalIgnoreCase)) return ContactClass.Awacs;
                if (AirborneRadarTypes.Contains(name, StringComparer.OrdinalIgnoreCase)) return ContactClass.AirborneRadar;
                return levels.Length > 1 && levels[1] == "1" ? ContactClass.Fighter : ContactClass.Other;
            default:
                return ContactClass.Other;
        }
    }

    /// <summary>
    /// Bearing of a DCS map offset (x north, z east) in degrees clockwise from north, in [0, 360).
    /// </summary>
    public static double BearingFromOffset(double x, double z)
        => (Math.Atan2(z, x) * 180.0 / Math.PI + 360.0) % 360.0;
}
