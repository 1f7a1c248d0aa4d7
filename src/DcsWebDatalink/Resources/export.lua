-- Modern F-15E export script, loaded from Saved Games\DCS\Scripts\Export.lua by the line the app
-- adds there. Every 0.5 s of model time it sends the app on 127.0.0.1:31488 one JSON line:
--   {"ownship":O,"contacts":[O,...]}
--   O = {"name","type":"l1,l2,l3,l4","lat","lon","alt" (metres),"hdg" (radians),"x","z","coalition"}
-- Export callbacks defined before this script (other mods) are kept and called first.
-- DCS never waits on the app: every socket call is guarded, the socket is non-blocking once
-- connected, and a missing app is retried every few seconds.

if not ModernF15E_ExportLoaded then
ModernF15E_ExportLoaded = true

local HOST, PORT = "127.0.0.1", 31488
local SEND_INTERVAL = 0.5     -- model seconds between lines
local RETRY_INTERVAL = 5      -- wall seconds between connection attempts
local CONNECT_TIMEOUT = 0.05  -- wall seconds; a loopback connect answers at once

local function logInfo(msg)
  if log and log.write then pcall(log.write, "ModernF15E", log.INFO, msg) end
end

-- DCS keeps LuaSocket beside its executable.
package.path = package.path .. ";.\\LuaSocket\\?.lua"
package.cpath = package.cpath .. ";.\\LuaSocket\\?.dll"
local socketOk, socket = pcall(require, "socket")
if not socketOk then
  logInfo("LuaSocket not available: " .. tostring(socket))
  socket = nil
end

-- JSON ---------------------------------------------------------------------------------------

local ESCAPES = { ['"'] = '\\"', ['\\'] = '\\\\', ['\b'] = '\\b', ['\f'] = '\\f',
                  ['\n'] = '\\n', ['\r'] = '\\r', ['\t'] = '\\t' }

local function jsonString(s)
  if type(s) ~= "string" then return "null" end
  local escaped = string.gsub(s, '[%c"\\]', function(c)
    return ESCAPES[c] or string.format("\\u%04x", string.byte(c))
  end)
  return '"' .. escaped .. '"'
end

local function jsonNumber(n)
  if type(n) ~= "number" or n ~= n or n == math.huge or n == -math.huge then return "null" end
  -- A decimal comma from the C locale would break the JSON.
  return (string.gsub(string.format("%.10g", n), ",", "."))
end

local function typeKey(t)
  if type(t) ~= "table" or type(t.level1) ~= "number" then return nil end
  return string.format("%d,%d,%d,%d", t.level1, t.level2 or 0, t.level3 or 0, t.level4 or 0)
end

local function encodeObject(o)
  local lla = type(o.LatLongAlt) == "table" and o.LatLongAlt or {}
  local pos = type(o.Position) == "table" and o.Position or {}
  local coalition = o.CoalitionID
  if type(coalition) ~= "number" then coalition = type(o.Coalition) == "number" and o.Coalition or 0 end
  return '{"name":' .. jsonString(o.Name)
      .. ',"type":' .. jsonString(typeKey(o.Type))
      .. ',"lat":' .. jsonNumber(lla.Lat)
      .. ',"lon":' .. jsonNumber(lla.Long)
      .. ',"alt":' .. jsonNumber(lla.Alt)
      .. ',"hdg":' .. jsonNumber(o.Heading)
      .. ',"x":' .. jsonNumber(pos.x)
      .. ',"z":' .. jsonNumber(pos.z)
      .. ',"coalition":' .. jsonNumber(coalition) .. '}'
end

local function buildLine()
  local own = LoGetSelfData and LoGetSelfData() or nil
  local ownId = LoGetPlayerPlaneId and LoGetPlayerPlaneId() or nil
  local world = LoGetWorldObjects and LoGetWorldObjects() or nil
  local parts = {}
  if type(world) == "table" then
    for id, o in pairs(world) do
      if id ~= ownId and type(o) == "table" then parts[#parts + 1] = encodeObject(o) end
    end
  end
  local ownJson = type(own) == "table" and encodeObject(own) or "null"
  return '{"ownship":' .. ownJson .. ',"contacts":[' .. table.concat(parts, ",") .. ']}\n'
end

-- Connection ---------------------------------------------------------------------------------

local conn = nil      -- connected LuaSocket TCP object, or nil
local pending = nil   -- unsent rest of the current line
local nextTry = 0     -- wall time of the next connection attempt
local nextSend = 0    -- model time of the next line

local function closeConn()
  if conn then pcall(conn.close, conn) end
  conn, pending = nil, nil
end

local function tryConnect()
  local now = socket.gettime()
  if now < nextTry then return end
  nextTry = now + RETRY_INTERVAL
  local ok, c = pcall(socket.tcp)
  if not ok or not c then return end
  c:settimeout(CONNECT_TIMEOUT)
  local connectOk, res = pcall(c.connect, c, HOST, PORT)
  if connectOk and res then
    c:settimeout(0)
    pcall(c.setoption, c, "tcp-nodelay", true)
    conn = c
    logInfo("connected to the app on " .. HOST .. ":" .. PORT)
  else
    pcall(c.close, c)
  end
end

-- Sends what is pending; true when nothing is left. A full socket buffer keeps the rest for the
-- next frame; any other failure drops the connection.
local function flush()
  if not pending then return true end
  local ok, sent, err, last = pcall(conn.send, conn, pending)
  if ok and sent then
    pending = nil
    return true
  end
  if ok and err == "timeout" then
    if last and last > 0 then pending = string.sub(pending, last + 1) end
    return false
  end
  logInfo("connection to the app lost: " .. tostring(ok and err or sent))
  closeConn()
  return false
end

local function start()
  closeConn()
  nextTry, nextSend = 0, 0
  if socket then tryConnect() end
end

local function afterNextFrame()
  if not socket then return end
  if not conn then tryConnect() end
  if not conn or not flush() then return end
  local t = LoGetModelTime and LoGetModelTime() or 0
  -- Model time going backwards means a new mission started without LuaExportStart.
  if t < nextSend and t > nextSend - 2 * SEND_INTERVAL then return end
  nextSend = t + SEND_INTERVAL
  local ok, line = pcall(buildLine)
  if not ok then
    logInfo("telemetry not built: " .. tostring(line))
    return
  end
  pending = line
  flush()
end

local function stop()
  closeConn()
end

-- Callbacks, chained after any defined before us --------------------------------------------

local function call(f, what)
  if not f then return end
  local ok, err = pcall(f)
  if not ok then logInfo(what .. " failed: " .. tostring(err)) end
end

local prevStart, prevAfter, prevStop = LuaExportStart, LuaExportAfterNextFrame, LuaExportStop

function LuaExportStart()
  call(prevStart, "previous LuaExportStart")
  call(start, "LuaExportStart")
end

function LuaExportAfterNextFrame()
  call(prevAfter, "previous LuaExportAfterNextFrame")
  call(afterNextFrame, "LuaExportAfterNextFrame")
end

function LuaExportStop()
  call(prevStop, "previous LuaExportStop")
  call(stop, "LuaExportStop")
end

end
