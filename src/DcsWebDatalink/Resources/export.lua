-- Modern F-15E export script, loaded from Saved Games\DCS\Scripts\Export.lua by the line the app
-- adds there. It connects to the app on 127.0.0.1:31488 at mission start and every 0.5 s of model
-- time sends one JSON line:
--   {"ownship":O,"contacts":[O,...]}
--   O = {"name","type":"l1,l2,l3,l4","lat","lon","alt" (metres),"hdg" (radians),"x","z","coalition"}
-- Export callbacks defined before this script (other mods) are kept and called first. The socket
-- is non-blocking once connected, so DCS never waits on the app.

-- DCS keeps LuaSocket beside its executable.
package.path = package.path .. ";.\\LuaSocket\\?.lua"
package.cpath = package.cpath .. ";.\\LuaSocket\\?.dll"
local socket = require("socket")

local ESCAPES = { ['"'] = '\\"', ['\\'] = '\\\\', ['\n'] = '\\n', ['\r'] = '\\r', ['\t'] = '\\t' }

local function jsonString(s)
  if type(s) ~= "string" then return "null" end
  return '"' .. string.gsub(s, '[%c"\\]', function(c)
    return ESCAPES[c] or string.format("\\u%04x", string.byte(c))
  end) .. '"'
end

local function jsonNumber(n)
  if type(n) ~= "number" or n ~= n or n == math.huge or n == -math.huge then return "null" end
  -- A decimal comma from the C locale would break the JSON.
  return (string.gsub(string.format("%.10g", n), ",", "."))
end

local function encodeObject(o)
  local t = type(o.Type) == "table" and o.Type or {}
  local lla = o.LatLongAlt or {}
  local pos = o.Position or {}
  return '{"name":' .. jsonString(o.Name)
      .. ',"type":' .. (t.level1 and string.format('"%d,%d,%d,%d"', t.level1, t.level2 or 0, t.level3 or 0, t.level4 or 0) or "null")
      .. ',"lat":' .. jsonNumber(lla.Lat)
      .. ',"lon":' .. jsonNumber(lla.Long)
      .. ',"alt":' .. jsonNumber(lla.Alt)
      .. ',"hdg":' .. jsonNumber(o.Heading)
      .. ',"x":' .. jsonNumber(pos.x)
      .. ',"z":' .. jsonNumber(pos.z)
      .. ',"coalition":' .. jsonNumber(o.CoalitionID) .. '}'
end

local function buildLine()
  local own = LoGetSelfData()
  local ownId = LoGetPlayerPlaneId()
  local parts = {}
  for id, o in pairs(LoGetWorldObjects() or {}) do
    if id ~= ownId then parts[#parts + 1] = encodeObject(o) end
  end
  return '{"ownship":' .. (own and encodeObject(own) or "null")
      .. ',"contacts":[' .. table.concat(parts, ",") .. ']}\n'
end

local conn = nil      -- connected socket, or nil
local pending = nil   -- unsent rest of the current line
local nextSend = 0    -- model time of the next line

-- Sends what is pending; a full socket buffer keeps the rest for the next frame, any other
-- failure drops the connection.
local function flush()
  local sent, err, last = conn:send(pending)
  if sent then
    pending = nil
  elseif err == "timeout" then
    pending = string.sub(pending, last + 1)
  else
    conn:close()
    conn, pending = nil, nil
  end
end

local prevStart, prevAfter, prevStop = LuaExportStart, LuaExportAfterNextFrame, LuaExportStop

function LuaExportStart()
  if prevStart then prevStart() end
  conn, pending, nextSend = socket.connect("127.0.0.1", 31488), nil, 0
  if conn then conn:settimeout(0) end
end

function LuaExportAfterNextFrame()
  if prevAfter then prevAfter() end
  if not conn then return end
  if pending then flush() end
  if pending or not conn or LoGetModelTime() < nextSend then return end
  nextSend = LoGetModelTime() + 0.5
  pending = buildLine()
  flush()
end

function LuaExportStop()
  if prevStop then prevStop() end
  if conn then conn:close() end
  conn, pending = nil, nil
end
