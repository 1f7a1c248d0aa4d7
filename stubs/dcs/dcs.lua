-- Stand-in for DCS (the host program), for running the app's Lua without the game. Not DCS code.
--
-- Usage (run through run.sh, so the process is named DCS):
--   dcs.lua <Saved Games DCS folder> <scenario.lua> <seconds>
--
-- Gives the export script what DCS gives it: lfs.writedir() and LoGetModelTime / LoGetSelfData /
-- LoGetPlayerPlaneId / LoGetWorldObjects, answered from the scenario file. Then, as DCS does, it
-- runs <Saved Games>/Scripts/Export.lua, calls LuaExportStart, calls LuaExportAfterNextFrame every
-- 0.1 s of wall time with model time advancing by 0.1 s, and after the given seconds calls
-- LuaExportStop.

local socket = require("socket")

local savedGames, scenario, seconds = arg[1] .. "/", dofile(arg[2]), tonumber(arg[3])

lfs = { writedir = function() return savedGames end }
package.loaded["lfs"] = lfs

-- The ownship is one of the world objects, as in DCS.
local OWN_ID = 16777216
local world = {}
for i, o in ipairs(scenario.objects) do world[OWN_ID + i] = o end
world[OWN_ID] = scenario.ownship

local modelTime = 0
function LoGetModelTime() return modelTime end
function LoGetSelfData() return scenario.ownship end
function LoGetPlayerPlaneId() return scenario.ownship and OWN_ID end
function LoGetWorldObjects() return world end

-- DCS logs an error in a callback and carries on.
local function callExport(name)
  local ok, err = pcall(_G[name] or function() end)
  if not ok then io.stderr:write(name, ": ", tostring(err), "\n") end
end

dofile(savedGames .. "Scripts/Export.lua")
callExport("LuaExportStart")
local deadline = socket.gettime() + seconds
while socket.gettime() < deadline do
  socket.sleep(0.1)
  modelTime = modelTime + 0.1
  callExport("LuaExportAfterNextFrame")
end
callExport("LuaExportStop")
