#!/usr/bin/env bash
# Starts the LMS API stand-in and the app in the background, and the device stand-in in the
# foreground (type its commands here: w 25000, stable, motion, scan EP-IN-001, quit).
# Without a display the app runs under Xvfb on :99 (see README for taking a screenshot).
set -euo pipefail
cd "$(dirname "$0")"
settings="${XDG_CONFIG_HOME:-$HOME/.config}/SELVODOR.LMS.WeighbridgeDesktop/user-settings.json"
if [ ! -f "$settings" ]; then
  mkdir -p "$(dirname "$settings")"
  cp user-settings.sample.json "$settings"
  echo "Wrote $settings"
fi
dotnet build WeighbridgeDesktop.sln -v q -nologo
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
dotnet stubs/LmsServer/bin/Debug/net10.0/LmsServer.dll --urls http://127.0.0.1:5080 > lms-server.log 2>&1 &
pids+=($!)
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1600x1000x24 > /dev/null 2>&1 &
  pids+=($!)
  export DISPLAY=:99
fi
sleep 3
dotnet SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI/bin/Debug/net10.0/SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.dll > app.log 2>&1 &
pids+=($!)
dotnet stubs/Devices/bin/Debug/net10.0/Devices.dll --protocol toledo
