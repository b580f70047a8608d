#!/usr/bin/env bash
# Starts the program here: built, under Xvfb (display :99 unless DISPLAY is set already), with
# the stand-ins of stubs/ in place (README, "stubs/"). Arguments go to the program.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/../src/KeySound.csproj" -nologo -v q >/dev/null
export PATH="$here/path:$PATH" ALSOFT_CONF="${ALSOFT_CONF:-$here/alsoft.conf}" http_proxy=http://127.0.0.1:8765
python3 "$here/update-server/serve.py" 8765 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
app="$here/../src/bin/Debug/net10.0/KeySound"
if [ -n "$DISPLAY" ]; then
  "$app" "$@"
else
  # -ac: other local programs (xdotool, import) may use the display too.
  xvfb-run -n 99 -s "-screen 0 1280x800x24 -ac" "$app" "$@"
fi
