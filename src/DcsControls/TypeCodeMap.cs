/*
 * Looks up a short code string for a unit type name, returning whether one was found. TryGetCode
 * checks the small VariantCodes table first and falls back to GeneralCodes, so an entry in
 * VariantCodes overrides the general code for the same key. Both tables are static, read-only
 * after type initialization, and shared by every caller, so lookups need no setup or call order.
 */
using System.Collections.Generic;

namespace DcsControls
{
    public static class TypeCodeMap
    {
        /// <summary>
        /// Returns true and the matched code in m when either table holds dcsType. On a miss m ends
        /// as null rather than empty, because Dictionary.TryGetValue writes default on failure, so
        /// the initial empty string remains only for null input.
        /// </summary>
        public static bool TryGetCode(string dcsType, out string m)
        {
            m = "";
            // Dictionary.TryGetValue throws ArgumentNullException for a null key, so null input
            // must be rejected before either lookup.
            if (dcsType == null) return false;
            // The short-circuiting || consults GeneralCodes only when VariantCodes misses. For
            // example, "Su-27" yields "27" from VariantCodes, while "MiG-29G" has no variant entry
            // and falls through to "SB". Matching uses the default comparer, so it is exact and
            // case-sensitive: "su-27" finds nothing.
            return VariantCodes.TryGetValue(dcsType, out m) || GeneralCodes.TryGetValue(dcsType, out m);
        }

        /// <summary>
        /// Many keys share one code, and some codes are shared by unrelated entries ("15" for both
        /// "F-15C" and "Tor 9A331", "EW" for "KJ-2000" and "1L13 EWR"), so a code cannot be mapped
        /// back to a single type. Keys must match exactly, including spaces and underscores.
        /// Indexer-style initialization keeps the last value if a key is repeated instead of
        /// throwing.
        /// </summary>
        private static readonly Dictionary<string, string> GeneralCodes = new Dictionary<string, string> {
            ["F-4E"] = "F4", ["F-4E-45MC"] = "F4", ["QF-4E"] = "F4Q",
            ["F-5E"] = "F5", ["F-5E-3"] = "F5", ["F-5E-3_FC"] = "F5",
            ["F-14A"] = "14", ["F-14B"] = "14", ["F-14BU"] = "14",
            ["F-14A-135-GR"] = "14", ["F-14A-135-GR-Early"] = "14", ["F-14A-95-GR"] = "14",
            ["F-15C"] = "15", ["F-15E"] = "15", ["F-15ESE"] = "15",
            ["F-16A"] = "16", ["F-16C_50"] = "16", ["F-16C bl.50"] = "16",
            ["F-16C bl.52d"] = "16", ["F-16A MLU"] = "16",
            ["F/A-18A"] = "18", ["F/A-18C"] = "18", ["FA-18C_hornet"] = "18", ["AV8BNA"] = "18",
            ["A6E"] = "A6",
            ["AH-64D"] = "64", ["AH-64D_BLK_II"] = "64",
            ["C-101CC"] = "CC",
            ["MQ-9 Reaper"] = "MQ",
            ["SH-60B"] = "60",
            ["Tornado GR4"] = "TO", ["Tornado IDS"] = "TO",
            ["M-2000C"] = "M2", ["Mirage 2000-5"] = "M5",
            ["AJS37"] = "37",
            ["B-1B"] = "51", ["B-52H"] = "52",
            ["S-3B"] = "S3", ["S-3B Tanker"] = "S3",
            ["E-2C"] = "E2", ["E-3A"] = "E3",
            ["Mirage-F1B"] = "M1", ["Mirage-F1BD"] = "M1", ["Mirage-F1BE"] = "M1", ["Mirage-F1BQ"] = "M1",
            ["Mirage-F1C"] = "M1", ["Mirage-F1C-200"] = "M1", ["Mirage-F1CE"] = "M1", ["Mirage-F1CG"] = "M1",
            ["Mirage-F1CH"] = "M1", ["Mirage-F1CJ"] = "M1", ["Mirage-F1CK"] = "M1", ["Mirage-F1CR"] = "M1",
            ["Mirage-F1CT"] = "M1", ["Mirage-F1CZ"] = "M1", ["Mirage-F1DDA"] = "M1", ["Mirage-F1ED"] = "M1",
            ["Mirage-F1EDA"] = "M1", ["Mirage-F1EE"] = "M1", ["Mirage-F1EH"] = "M1", ["Mirage-F1EQ"] = "M1",
            ["Mirage-F1M-CE"] = "M1", ["Mirage-F1M-EE"] = "M1", ["Mirage-F1AD"] = "M1", ["Mirage-F1AZ"] = "M1",
            ["Mirage-F1JA"] = "M1",
            ["Hawk sr"] = "HK", ["Hawk tr"] = "HK", ["Hawk ln"] = "HK", ["Hawk cwar"] = "HK",
            ["Patriot str"] = "PT", ["Patriot ln"] = "PT", ["Patriot ECS"] = "PT",
            ["Gepard"] = "GP", ["Vulcan"] = "VL",
            ["Roland Radar"] = "RD", ["Roland ADS"] = "RD",
            ["NASAMS_Radar_MPQ64F1"] = "NS",
            ["FPS-117"] = "77", ["FPS-117 Dome"] = "77",
            ["rapier_fsa_launcher"] = "RA", ["rapier_fsa_blindfire_radar"] = "RA",
            ["HEMTT_C-RAM_Phalanx"] = "CR",
            ["La_Combattante_II"] = "CT",
            ["TICONDEROG"] = "AE", ["USS_Arleigh_Burke_IIa"] = "AE",
            ["PERRY"] = "49",
            ["VINSON"] = "48", ["Stennis"] = "48", ["CVN_71"] = "48", ["CVN_72"] = "48",
            ["CVN_73"] = "48", ["CVN_75"] = "48", ["LHA_Tarawa"] = "48", ["Forrestal"] = "48",
            ["Su-17M4"] = "FT",
            ["MiG-19P"] = "19",
            ["MiG-21Bis"] = "21",
            ["MiG-23MLD"] = "23", ["MiG-27K"] = "23",
            ["Su-24M"] = "24", ["Su-24MR"] = "24",
            ["MiG-25PD"] = "25", ["MiG-25RBT"] = "25",
            ["MiG-29A"] = "SB", ["MiG-29 Fulcrum"] = "SB", ["MiG-29G"] = "SB", ["MiG-29S"] = "SB",
            ["Su-27"] = "SB", ["Su-33"] = "SB", ["Su-30"] = "SB", ["J-11A"] = "SB",
            ["JF-17"] = "KL",
            ["MiG-31"] = "31",
            ["Su-34"] = "34",
            ["Tu-22M3"] = "62",
            ["Tu-95MS"] = "65", ["Tu-142"] = "65", ["Tu-160"] = "65",
            ["H-6J"] = "H6",
            ["KJ-2000"] = "EW", ["A-50"] = "EW",
            ["SNR_75V"] = "2T",
            ["RD_75"] = "2S", ["p-19 s-125 sr"] = "2S",
            ["snr s-125 tr"] = "3T",
            ["RPC_5N62V"] = "5S", ["P14_SR"] = "5S", ["RLS_19J6"] = "5S",
            ["Kub 2P25 ln"] = "6", ["Kub 1S91 str"] = "6",
            ["Osa 9A33 ln"] = "8", ["Osa 9T217 ld"] = "8",
            ["S-300PS 5P85C ln"] = "10", ["S-300PS 5P85D ln"] = "10",
            ["S-300PS 40B6MD sr"] = "10S", ["S-300PS 40B6MD sr_19J6"] = "10S", ["S-300PS 64H6E sr"] = "10S",
            ["S-300PS 5H63C 30H6_tr"] = "10T", ["S-300PS 40B6M tr"] = "10T",
            ["SA-11 Buk SR 9S18M1"] = "11S", ["SA-11 Buk LN 9A310M1"] = "11T",
            ["Dog Ear radar"] = "13", ["Strela-1 9P31"] = "13", ["Strela-10M3"] = "13",
            ["Tor 9A331"] = "15", ["CHAP_TorM2"] = "15+", ["CHAP_Project22160_TorM2KM"] = "15+",
            ["2S6 Tunguska"] = "S9",
            ["CHAP_PantsirS1"] = "22",
            ["ZSU-23-4 Shilka"] = "AA",
            ["HQ-7_STR_SP"] = "H7", ["HQ-7_LN_SP"] = "H7", ["HQ-7_LN_P"] = "H7",
            ["SON_9"] = "FC",
            ["CHAP_IRISTSLM_STR"] = "IT",
            ["1L13 EWR"] = "EW", ["55G6 EWR"] = "EW",
            ["ALBATROS"] = "N4", ["KUZNECOW"] = "N4", ["REZKY"] = "N4",
            ["MOLNIYA"] = "NS",
            ["MOSCOW"] = "N3",
            ["NEUSTRASH"] = "N9", ["PIOTR"] = "N9",
            ["Type_052B"] = "H2", ["Type_052C"] = "H9", ["Type_054A"] = "H6",
            ["Type_071"] = "HS", ["Type_093"] = "HS",
            ["CHAP_Project22160"] = "P2",
            ["Type_021_1"] = "T1",
            ["Silkworm_SR"] = "SW"
        };

        /// <summary>
        /// Every key here also appears in GeneralCodes, so this table only refines those entries.
        /// For example, "J-11A" resolves to "J11" rather than the general "SB". Adding a key here
        /// changes its result without touching GeneralCodes.
        /// </summary>
        private static readonly Dictionary<string, string> VariantCodes = new Dictionary<string, string> {
            ["Su-27"] = "27", ["MiG-29A"] = "29", ["MiG-29S"] = "29",
            ["Su-33"] = "33", ["Su-30"] = "30", ["J-11A"] = "J11"
        };
    }
}
