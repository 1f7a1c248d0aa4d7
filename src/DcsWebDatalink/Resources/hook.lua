-- Modern F-15E GameGUI hook (Saved Games\DCS\Scripts\Hooks): logs mission start and stop to
-- dcs.log. The telemetry itself comes from the export script (ModernF15E_Export.lua).

local callbacks = {}

function callbacks.onMissionLoadEnd()
  log.write("ModernF15E", log.INFO, "mission started: " .. tostring(DCS.getMissionName()))
end

function callbacks.onSimulationStop()
  log.write("ModernF15E", log.INFO, "mission stopped")
end

DCS.setUserCallbacks(callbacks)
