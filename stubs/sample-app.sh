#!/bin/sh
# Stand-in payload for the apps of the sample feed (a published app's exe). sample-feed.sh copies it into every
# version folder as <Exe>.exe with its run bit, filling in the app's id and version, so each version hashes
# differently and starts when the program launches it (Mono's Process.Start runs a shebang script named X.exe).
# It prints one line and appends it to <stand-ins>/state/sample-launches.log ($APPUPDATER_STANDINS/state),
# else to ${TMPDIR:-/tmp}/sample-launches.log: the marker that the launch happened.
app='@APP@'
version='@VERSION@'
dir="${APPUPDATER_STANDINS:+$APPUPDATER_STANDINS/state}"
dir="${dir:-${TMPDIR:-/tmp}}"
mkdir -p "$dir"
line="$(date '+%F %T') $app $version started from $0 args [$*] update-checked=${OBBETEC_UPDATE_CHECKED:-0}"
echo "$line"
echo "$line" >> "$dir/sample-launches.log"
