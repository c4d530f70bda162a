#!/usr/bin/env bash
# Stand-in for explorer.exe ("Open folder"), osk.exe (the on-screen keyboard) and xdg-open (the URL opener for
# the Pi-hole page and the Tailscale sign-in link): install.sh installs it under those names. It records in
# <stand-ins>/state/opened.log what it was asked to open; explorer fails, as on Windows, for a folder that is gone.
root="${APPUPDATER_STANDINS:-$(cd "$(dirname "$0")/.." && pwd)}"
me=$(basename "$0") what="$*"
[ "$me" = osk.exe ] && what="on-screen keyboard"
printf '%s\t%s\t%s\n' "$(date '+%F %T')" "$me" "$what" >> "$root/state/opened.log"
[ "$me" != explorer.exe ] || [ $# -eq 0 ] || [ -e "$1" ] || { echo "explorer: cannot find $1" >&2; exit 1; }
