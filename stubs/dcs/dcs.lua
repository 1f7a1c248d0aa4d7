-- Stand-in for DCS (the host program), for running the app's Lua without the game. Not DCS code.
--
-- Usage (run through run.sh, so the process is named DCS):
--   dcs.lua <Saved Games DCS folder> <scenario.lua> <seconds>
--
-- Gives the Lua what DCS gives it: lfs (writedir), log.write, the export functions
-- LoGetModelTime / LoGetSelfData / LoGetPlayerPlaneId / LoGetWorldObjects (answered from the
-- scenario file) and, for Scripts/Hooks/*.lua, DCS.setUserCallbacks. Then, as DCS does, it runs
-- <Saved Games>/Scripts/Export.lua, calls LuaExportStart, calls LuaExportBeforeNextFrame and
-- LuaExportAfterNextFrame every 0.1 s of wall time with model time advancing by 0.1 s, and after
-- the given seconds calls LuaExportStop. Hook callbacks onMissionLoadEnd and onSimulationStop are
-- called at the start and the end. Log lines go to stdout and <Saved Games>/Logs/dcs.log.

local socket = require("socket")

local savedGames, scenarioPath, seconds = arg[1], arg[2], tonumber(arg[3])
if not savedGames or not scenarioPath or not seconds then
  io.stderr:write("usage: dcs.lua <Saved Games DCS folder> <scenario.lua> <seconds>\n")
  os.exit(2)
end
if not string.find(savedGames, "[/\\]$") then savedGames = savedGames .. "/" end

local FRAME = 0.1

-- log ----------------------------------------------------------------------------------------

os.execute('mkdir -p "' .. savedGames .. 'Logs"')
local logFile = io.open(savedGames .. "Logs/dcs.log", "a")

local function writeLog(level, subsystem, msg)
  local line = string.format("%s %-7s %s: %s", os.date("!%Y-%m-%d %H:%M:%S"), level, subsystem, tostring(msg))
  print(line)
  if logFile then logFile:write(line, "\n"); logFile:flush() end
end

log = { INFO = "INFO", WARNING = "WARNING", ERROR = "ERROR", DEBUG = "DEBUG" }
function log.write(subsystem, level, msg) writeLog(level or "INFO", subsystem or "?", msg) end

-- lfs ----------------------------------------------------------------------------------------

lfs = { writedir = function() return savedGames end }
package.preload["lfs"] = function() return lfs end
package.loaded["lfs"] = lfs

-- scenario and the export functions ----------------------------------------------------------

local scenario = dofile(scenarioPath)
local modelTime = 0

local function copy(t)
  if type(t) ~= "table" then return t end
  local c = {}
  for k, v in pairs(t) do
    if k ~= "id" then c[k] = copy(v) end
  end
  return c
end

local ownship = scenario.ownship
local objects = {}
local nextId = 16777216
local function register(o)
  if not o.id then nextId = nextId + 1; o.id = nextId end
  objects[o.id] = o
end
if ownship then register(ownship) end
for _, o in ipairs(scenario.objects or {}) do register(o) end

function LoGetModelTime() return modelTime end
function LoGetSelfData() return ownship and copy(ownship) or nil end
function LoGetPlayerPlaneId() return ownship and ownship.id or nil end
function LoGetWorldObjects()
  local world = {}
  for id, o in pairs(objects) do world[id] = copy(o) end
  return world
end

-- hooks (DCS runs them in its GUI state; here each gets its own globals) ---------------------

local hookCallbacks = {}
DCS = {
  setUserCallbacks = function(cb) hookCallbacks[#hookCallbacks + 1] = cb end,
  getMissionName = function() return scenario.mission or "stand-in mission" end,
  getModelTime = function() return modelTime end,
}

local hooksDir = savedGames .. "Scripts/Hooks/"
local listing = io.popen('ls -1 "' .. hooksDir .. '" 2>/dev/null')
if listing then
  for name in listing:lines() do
    if string.find(name, "%.lua$") then
      local chunk, err = loadfile(hooksDir .. name)
      if chunk then
        setfenv(chunk, setmetatable({}, { __index = _G }))
        local ok, runErr = pcall(chunk)
        if not ok then writeLog("ERROR", "GAMEGUI", name .. ": " .. tostring(runErr)) end
      else
        writeLog("ERROR", "GAMEGUI", tostring(err))
      end
    end
  end
  listing:close()
end

local function callHooks(event)
  for _, cb in ipairs(hookCallbacks) do
    if type(cb[event]) == "function" then
      local ok, err = pcall(cb[event])
      if not ok then writeLog("ERROR", "GAMEGUI", event .. ": " .. tostring(err)) end
    end
  end
end

-- Export.lua ---------------------------------------------------------------------------------

local function callExport(name)
  local f = rawget(_G, name)
  if type(f) ~= "function" then return end
  local ok, err = pcall(f)
  if not ok then writeLog("ERROR", "EXPORT", name .. ": " .. tostring(err)) end
end

local exportPath = savedGames .. "Scripts/Export.lua"
local exportChunk, exportErr = loadfile(exportPath)
if exportChunk then
  local ok, err = pcall(exportChunk)
  if not ok then writeLog("ERROR", "EXPORT", tostring(err)) end
else
  writeLog("WARNING", "EXPORT", "no Export.lua run: " .. tostring(exportErr))
end

writeLog("INFO", "DCS", string.format("stand-in mission for %g s (scenario %s)", seconds, scenarioPath))
callHooks("onMissionLoadEnd")
callExport("LuaExportStart")

local deadline = socket.gettime() + seconds
while socket.gettime() < deadline do
  socket.sleep(FRAME)
  modelTime = modelTime + FRAME
  callExport("LuaExportBeforeNextFrame")
  callExport("LuaExportAfterNextFrame")
end

callExport("LuaExportStop")
callHooks("onSimulationStop")
writeLog("INFO", "DCS", "stand-in mission ended")
if logFile then logFile:close() end
