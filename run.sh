#!/bin/sh
# Starts the tray agent under Xvfb (unless DISPLAY is set) with the stand-ins from stubs/: the
# back-end on 127.0.0.1:8089 serving BACKEND_DIR, and the core through the stand-in Service
# Control Manager. The core stand-in goes on running after the agent exits, as a service does.
set -e
cd "$(dirname "$0")"
dotnet build -v q LanviRia/LanviRia.csproj
app=LanviRia/bin/Debug/net48
sh stubs/build.sh $app
data=${BACKEND_DIR:-/tmp/mapleleaf-backend}
mkdir -p $data/configs
python3 stubs/backend.py 8089 $data 2>>$data/requests.log &
helpers=$!
if [ -z "$DISPLAY" ]; then
    Xvfb :99 -screen 0 1024x768x24 & helpers="$helpers $!"
    export DISPLAY=:99
    sleep 1
fi
trayer --edge top --align right --widthtype pixel --width 100 --height 24 & helpers="$helpers $!"
(cd $app && mono LanviRia.exe) || true
kill $helpers
