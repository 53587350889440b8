#!/usr/bin/env bash
# Starts the DravaVia client here, with what it needs: the server stand-in (stubs/apiserver.sh) and
# Xvfb when there is no display. The arguments go to DravaVia.exe; when a client is running already,
# it gets them handed over (e.g. ./dravavia.sh call:+4930123456, ./dravavia.sh exit).
cd "$(dirname "$0")" || exit 1
exe=DravaVia/bin/Debug/net48/DravaVia.exe
[ -f "$exe" ] || dotnet build DravaVia -v q -nologo >/dev/null || exit 1
curl -sf https://www.api-server.example/ >/dev/null 2>&1 || stubs/apiserver.sh start >/dev/null || exit 1
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:77
  [ -e /tmp/.X11-unix/X77 ] || { Xvfb :77 -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1; }
fi
exec mono "$exe" "$@"
