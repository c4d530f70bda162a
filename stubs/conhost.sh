#!/usr/bin/env bash
# Stand-in for conhost.exe, which the "App Updater Startup" task runs as `conhost.exe --headless "<exe>" --boot-check`:
# starts <exe> with the arguments after it (a .NET exe under mono) and passes its exit code on.
root="${APPUPDATER_STANDINS:-$(cd "$(dirname "$0")/.." && pwd)}"
[ "$1" = "--headless" ] && shift
[ $# -gt 0 ] || { echo "conhost: nothing to run" >&2; exit 2; }
printf '%s\t%s\n' "$(date '+%F %T')" "$*" >> "$root/state/conhost.log"
if [ "$(head -c2 "$1" 2>/dev/null)" = "MZ" ]; then exec mono "$@"; else exec "$@"; fi
