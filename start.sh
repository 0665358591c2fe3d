#!/usr/bin/env bash
# Builds and starts the game with the analytics stand-in beside it; under Xvfb where there is no
# display (no sound device there either, so OpenAL gets its null output).
set -e
cd "$(dirname "$0")"
dotnet build IXVIRO.sln -v q -nologo
stubs/AnalyticsServer/bin/Debug/net10.0/AnalyticsServer 5480 analytics.log &
server=$!
trap 'kill $server' EXIT
if [ -n "$DISPLAY" ]; then
  IXVIRO/bin/Debug/net10.0/IXVIRO
else
  ALSOFT_DRIVERS=null xvfb-run -a -s "-screen 0 1920x1080x24" IXVIRO/bin/Debug/net10.0/IXVIRO
fi
