/*
 * Keeps the user's preferences as one JSON object in a per-user file: the mission and hook paths
 * and flags, TDC input mapping, several button-or-key bindings, and HMD VR display values. Load
 * builds an instance from the file, or from the property defaults when it cannot, and Save writes
 * every public property back to the same path. Both go through System.Text.Json, so a property
 * name is also its JSON key.
 */
using System.Text.Json;

namespace DcsWebDatalink;

/// <summary>User settings, kept as JSON at %APPDATA%\DcsWebDatalink\settings.json.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Resolved once, when the type is first used; Load only reads this path, and Save creates its
    /// folder.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DcsWebDatalink", "settings.json");

    public string? AcceptedTermsVersion { get; set; }
    public string? LastRunVersion { get; set; }
    public string? HighestSeenVersion { get; set; }
    public string? SkippedHookHash { get; set; }
    public string? UpdateFeed { get; set; }
    public string DcsSavedGamesFolder { get; set; } = "";
    public string DcsGameFolder { get; set; } = "";
    public bool SaPageEnabled { get; set; } = true;
    public bool EnableVrSupport { get; set; }
    public bool DebugDonorCoverageMap { get; set; }

    /// <summary>
    /// Each initializer here is also the value a settings file without that property yields,
    /// because the serializer builds the object through the parameterless constructor before
    /// setting only the keys it finds.
    /// </summary>
    public string TdcDeviceGuid { get; set; } = "";
    public int TdcAxisX { get; set; } = 0;
    public int TdcAxisY { get; set; } = 1;
    public bool TdcPovMode { get; set; }
    public bool TdcInvertX { get; set; }
    public bool TdcInvertY { get; set; }
    public double TdcDeadzone { get; set; }
    public double TdcSensitivity { get; set; } = 1.0;
    public double TdcExpo { get; set; } = 1.0;
    public bool TdcKeyboardMode { get; set; }
    public int TdcKeyUp { get; set; }
    public int TdcKeyDown { get; set; }
    public int TdcKeyLeft { get; set; }
    public int TdcKeyRight { get; set; }
    public bool TdcButtonMode { get; set; }
    public string TdcBtnUp { get; set; } = "";
    public string TdcBtnDown { get; set; } = "";
    public string TdcBtnLeft { get; set; } = "";
    public string TdcBtnRight { get; set; } = "";

    public string HmdCenterDeviceGuid { get; set; } = "";
    /// <summary>
    /// In every binding group the button and mod-button fields default to -1, while the key and
    /// key-mod fields default to 0.
    /// </summary>
    public int HmdCenterButton { get; set; } = -1;
    public int HmdCenterModButton { get; set; } = -1;
    public int HmdCenterKey { get; set; }
    public int HmdCenterKeyMods { get; set; }

    public string ScreenshotDeviceGuid { get; set; } = "";
    public int ScreenshotButton { get; set; } = -1;
    public int ScreenshotModButton { get; set; } = -1;
    public int ScreenshotKey { get; set; }
    public int ScreenshotKeyMods { get; set; }

    public string VisorDeviceGuid { get; set; } = "";
    public int VisorButton { get; set; } = -1;
    public int VisorModButton { get; set; } = -1;
    public int VisorKey { get; set; }
    public int VisorKeyMods { get; set; }

    public string UndesigDeviceGuid { get; set; } = "";
    public int UndesigButton { get; set; } = -1;
    public int UndesigModButton { get; set; } = -1;
    public int UndesigKey { get; set; }
    public int UndesigKeyMods { get; set; }

    public string ZoomSwitchDeviceGuid { get; set; } = "";
    public int ZoomFwdButton { get; set; } = -1;
    public int ZoomAftButton { get; set; } = -1;
    public int ZoomPressButton { get; set; } = -1;
    public int ZoomFwdModButton { get; set; } = -1;
    public int ZoomAftModButton { get; set; } = -1;
    public int ZoomPressModButton { get; set; } = -1;
    public int ZoomFwdKey { get; set; }
    public int ZoomFwdKeyMods { get; set; }
    public int ZoomAftKey { get; set; }
    public int ZoomAftKeyMods { get; set; }
    public int ZoomPressKey { get; set; }
    public int ZoomPressKeyMods { get; set; }

    /// <summary>
    /// These defaults equal ContactClassifier's initial HMD VR values: 0.40, 0.75, 1.00 and eye 0.
    /// </summary>
    public float HmdVrSize { get; set; } = 0.40f;
    public float HmdVrTextSize { get; set; } = 0.75f;
    public float HmdVrLineStrength { get; set; } = 1.00f;
    public int HmdVrEye { get; set; }

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        // The empty catch turns any read or parse failure, such as malformed JSON or a type
        // mismatch, into defaults; the bad file stays on disk until Save replaces it.
        try
        {
            // A file holding only the JSON literal null deserializes to null, which the ?? also
            // turns into defaults.
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        // WriteAllText creates no folders, so on first run this must come first; unlike Load,
        // failures here or in the write are not caught.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
