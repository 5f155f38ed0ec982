#!/bin/sh
# Installs what the build and the tests need, then builds and runs all tests under Xvfb
set -e
cd "$(dirname "$0")"
need="mono-complete xvfb xauth trayer xdotool dnsmasq-base gcc procps"
dpkg -s $need >/dev/null 2>&1 || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; }
xvfb-run -a dotnet test LanviRia.slnx
