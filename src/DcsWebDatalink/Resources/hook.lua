-- Modern F-15E GameGUI hook (Saved Games\DCS\Scripts\Hooks): logs mission start and stop to
-- dcs.log. The telemetry itself comes from the export script (ModernF15E_Export.lua).

local function logLine(msg)
  if log and log.write then
    log.write("ModernF15E", log.INFO, msg)
  elseif net and net.log then
    net.log("ModernF15E: " .. msg)
  end
end

local ok, err = pcall(function()
  local callbacks = {}

  function callbacks.onMissionLoadEnd()
    local nameOk, name = pcall(DCS.getMissionName)
    if nameOk and type(name) == "string" and name ~= "" then
      logLine("mission started: " .. name)
    else
      logLine("mission started")
    end
  end

  function callbacks.onSimulationStop()
    logLine("mission stopped")
  end

  DCS.setUserCallbacks(callbacks)
  logLine("hook loaded")
end)

if not ok then pcall(logLine, "hook not loaded: " .. tostring(err)) end
