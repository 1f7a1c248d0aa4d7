namespace DcsWebDatalink;

/// <summary>
/// One unit from the live DCS telemetry (the ownship or a contact), as <see cref="DcsConnection"/>
/// converts it from a line of export.lua.
/// </summary>
public sealed class ContactDto
{
    /// <summary>DCS type name of the unit (for example "F-15ESE", "E-3A", "Patriot str").</summary>
    public string? Name { get; set; }

    /// <summary>DCS type levels as "level1,level2,level3,level4" (for example "1,1,1,6"); null when unknown.</summary>
    public string? TypeKey { get; set; }

    /// <summary>Latitude in degrees; null when the export gave no position.</summary>
    public double? Lat { get; set; }

    /// <summary>Longitude in degrees; null when the export gave no position.</summary>
    public double? Lon { get; set; }

    /// <summary>Altitude above mean sea level in feet.</summary>
    public double AltitudeFt { get; set; }

    /// <summary>Allegiance relative to the ownship: 1 friendly, 2 hostile, 0 neutral.</summary>
    public int SideCode { get; set; }

    /// <summary>Heading in degrees clockwise from north, [0, 360); null when unknown.</summary>
    public double? HeadingDeg { get; set; }

    /// <summary>DCS map coordinate in metres, pointing north.</summary>
    public double X { get; set; }

    /// <summary>DCS map coordinate in metres, pointing east.</summary>
    public double Z { get; set; }
}
