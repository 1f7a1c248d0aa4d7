-- Stand-in for DCS (the host program): an example scenario for dcs.lua, not a DCS mission.
-- Returns { ownship, objects } where each unit carries the fields of DCS's export API
-- (LoGetSelfData / LoGetWorldObjects) that the export script reads: Name (type name), Type
-- {level1..level4}, LatLongAlt {Lat, Long, Alt (m)}, Heading (radians), Position {x (north),
-- y (up), z (east)} in metres, CoalitionID (0 neutral, 1 red, 2 blue).
-- Type levels are DCS-like: aircraft 1,1 (aeroplanes), ground 2, ships 3; the Patriot search
-- radar is 2,16,101,34 as the app's donor table expects.

local REF_LAT, REF_LON = 42.0, 41.5           -- map origin (x = 0, z = 0)
local M_PER_DEG = 111120                       -- metres per degree of latitude

local function unit(name, levels, lat, lon, altM, headingRad, coalitionId)
  return {
    Name = name,
    Type = { level1 = levels[1], level2 = levels[2], level3 = levels[3], level4 = levels[4] },
    LatLongAlt = { Lat = lat, Long = lon, Alt = altM },
    Heading = headingRad,
    Position = {
      x = (lat - REF_LAT) * M_PER_DEG,
      y = altM,
      z = (lon - REF_LON) * M_PER_DEG * math.cos(math.rad(REF_LAT)),
    },
    CoalitionID = coalitionId,
  }
end

return {
  -- The player's aircraft (LoGetSelfData); set to nil for "outside a mission".
  ownship = unit("F-15ESE", { 1, 1, 1, 300 }, 42.0, 41.5, 7620, 0.0, 2),
  objects = {
    -- Friendly AWACS at 30,000 ft (9,144 m), 60 nm south.
    unit("E-3A", { 1, 1, 5, 26 }, 41.0, 41.5, 9144, math.rad(90), 2),
    -- Friendly fighter heading 020.
    unit("F-16C_50", { 1, 1, 1, 275 }, 42.1, 41.5, 6096, math.rad(20), 2),
    -- Friendly Patriot search radar.
    unit("Patriot str", { 2, 16, 101, 34 }, 41.8, 41.7, 30, 0.0, 2),
    -- Hostile fighter 36 nm north of the F-16, inside its nose cone.
    unit("MiG-29S", { 1, 1, 1, 50 }, 42.7, 41.6, 7000, math.rad(180), 1),
    -- Neutral merchant ship at sea.
    unit("Dry-cargo ship-1", { 3, 12, 11, 0 }, 42.2, 41.2, 0, math.rad(270), 0),
  },
}
