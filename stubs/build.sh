#!/bin/sh
# Puts the stand-ins beside the tray agent in folder $1: libwininet.so, System.ServiceProcess.dll
# (delay-signed with the public key of Mono's own copy) and the core service stand-in.
set -e
here=$(dirname "$(readlink -f "$0")")
gcc -shared -fPIC -o "$1/libwininet.so" "$here/wininet.c"
sn -q -e /usr/lib/mono/4.5/System.ServiceProcess.dll "$1/ServiceProcess.snk"
mcs -nologo -target:library -delaysign+ -keyfile:"$1/ServiceProcess.snk" -out:"$1/System.ServiceProcess.dll" "$here/ServiceController.cs"
cp "$here/core.py" "$1/MapleLeaf" && chmod +x "$1/MapleLeaf"
