#!/usr/bin/env bash
# Stand-in for the NAS release share: builds a sample releases root with the NAS layout for runs, from
# stubs/sample-app.cs.in (the apps' payload, compiled with mono's mcs) and, when install.sh has built it, the
# Remote Desktop app stand-in.
#   OUT/releases/manifest.json                      {"apps":[...]}, install paths relative to the root, "/" only
#   OUT/releases/<id>/releases.json                 {"releases":[...]}, SHA-256 of every payload and companion
#   OUT/releases/<id>/<version>/<Exe>.exe           payload (a managed exe: starts when launched) + VERSION.txt
#                                                   (+ companions)
#   OUT/releases/_machines/<HOST>/                  this PC's machine folder (host name upper-cased, as the program keys it)
#   OUT/installs/<id>/                              installed copies: hello-tool 1.0.0 (update available),
#                                                   desk-clock 1.0.0 (up to date); notes-app and Remote Desktop not installed
# Usage: stubs/sample-feed.sh OUT [STAND-INS-DIR]   prints the releases root, for --releases-root.
# The Remote Desktop app (id remote-desktop-app) is added when STAND-INS-DIR (default $APPUPDATER_STANDINS)
# holds payloads/RemoteDesktopApp.exe. A second run rebuilds OUT/releases and OUT/installs from scratch.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "${1:?usage: sample-feed.sh OUT [STAND-INS-DIR]}"
out=$(cd "$1" && pwd)
rda="${2:-${APPUPDATER_STANDINS:-}}/payloads/RemoteDesktopApp.exe"
root=$out/releases
rm -rf "$root" "$out/installs"
# Mono's Environment.MachineName is the host name up to the first dot; SafeHostname upper-cases it and
# turns anything but letters, digits, '-', '_' and '.' into '_'.
command -v mcs >/dev/null || { echo "sample-feed.sh: mcs (mono-complete) is needed" >&2; exit 1; }
host=$(hostname | cut -d. -f1 | tr '[:lower:]' '[:upper:]' | sed 's/[^A-Z0-9._-]/_/g')
mkdir -p "$root/_machines/$host"

js() { local s=${1//\\/\\\\}; printf '"%s"' "${s//\"/\\\"}"; }
sha() { sha256sum "$1" | cut -d' ' -f1; }
# One change card: category (an id ChangeCards lists), text, French text, why, French why.
change() { printf '{"category":%s,"text":%s,"textFr":%s,"why":%s,"whyFr":%s}' \
    "$(js "$1")" "$(js "$2")" "$(js "$3")" "$(js "$4")" "$(js "$5")"; }

# release ID EXE VERSION DATE [MEMBERS [NAME=TEXT...]]: writes the version folder (payload, VERSION.txt and
# the NAME=TEXT companions) and appends its releases.json entry, with MEMBERS (",\"notes\":..." JSON) added.
entries=""
release() {
    local id=$1 exe=$2 v=$3 date=$4 more=${5:-} d=$root/$1/$3 files="" f c
    mkdir -p "$d"
    if [ "$exe" = RemoteDesktopApp.exe ]; then install -m 755 "$rda" "$d/$exe"
    else sed -e "s/@APP@/$id/" -e "s/@VERSION@/$v/" "$here/sample-app.cs.in" > "$out/payload.cs"
         mcs -nologo -out:"$d/$exe" "$out/payload.cs" >&2; rm "$out/payload.cs"; fi
    printf '%s\n' "$v" > "$d/VERSION.txt"
    for c in "${@:6}"; do printf '%s\n' "${c#*=}" > "$d/${c%%=*}"; done
    for f in "$d"/*; do
        [ "${f##*/}" = "$exe" ] && continue
        files+="${files:+,}{\"name\":$(js "${f##*/}"),\"sha256\":\"$(sha "$f")\"}"
    done
    entries+="${entries:+,
}  {\"version\":\"$v\",\"file\":\"$v/$exe\",\"date\":\"$date\",\"sha256\":\"$(sha "$d/$exe")\",\"files\":[$files]$more}"
}
# Writes <id>/releases.json from the entries gathered so far.
releases() { printf '{"releases":[\n%s\n]}\n' "$entries" > "$root/$1/releases.json"; entries=""; }
# install ID VERSION: the version folder's files as this PC's installed copy.
install_app() { mkdir -p "$out/installs/$1"; cp -p "$root/$1/$2"/* "$out/installs/$1/"; }

# Hello Tool: three versions with notes in both languages and change cards; 1.0.0 is installed.
release hello-tool HelloTool.exe 1.0.0 2026-05-04 \
    ",\"notes\":\"First release: says hello.\",\"notesFr\":\"Première version : dit bonjour.\"" \
    "greeting.txt=Hello"
release hello-tool HelloTool.exe 1.1.0 2026-08-17 \
    ",\"notes\":\"Faster start and a French greeting.\",\"notesFr\":\"Démarrage plus rapide et salutation en français.\",\"changes\":[$(
    change feature "Greets in French when Windows is in French" "Salue en français quand Windows est en français" \
        "Half the office works in French" "La moitié du bureau travaille en français"),$(
    change optimisation "Starts in half the time" "Démarre deux fois plus vite" \
        "The greeting was loaded twice" "La salutation était chargée deux fois")]" \
    "greeting.txt=Hello / Bonjour"
release hello-tool HelloTool.exe 1.2.0 2026-11-23 \
    ",\"notes\":\"Fixes the crash on an empty name; larger text.\",\"notesFr\":\"Corrige le plantage sur un nom vide ; texte plus grand.\",\"changes\":[$(
    change fix "No longer closes when the name is left empty" "Ne se ferme plus quand le nom est laissé vide" \
        "An empty name was read as missing" "Un nom vide était lu comme absent"),$(
    change accessibility "Larger text, readable at 150 % scaling" "Texte plus grand, lisible à 150 %" "" ""),$(
    change security "Greeting file checked before it is read" "Le fichier de salutation est vérifié avant lecture" \
        "A replaced file could show any text" "Un fichier remplacé pouvait afficher n'importe quel texte")]" \
    "greeting.txt=Hello / Bonjour / Hola"
releases hello-tool
install_app hello-tool 1.0.0

# Notes App: two versions, plain English notes, not installed (offered as a new app: it has a blurb).
release notes-app Notes.exe 2.0.0 2026-06-02 ",\"notes\":\"Notes sync between windows.\""
release notes-app Notes.exe 2.1.0 2026-10-12 ",\"notes\":\"Search in all notes.\""
releases notes-app

# Desk Clock: two versions, no notes; the newest is installed.
release desk-clock DeskClock.exe 0.9.0 2026-03-09
release desk-clock DeskClock.exe 1.0.0 2026-07-01
releases desk-clock
install_app desk-clock 1.0.0

apps="
 {\"id\":\"hello-tool\",\"name\":\"Hello Tool\",\"nameFr\":\"Outil Bonjour\",\"releasesDir\":\"hello-tool\",
  \"liveExePath\":\"../installs/hello-tool/HelloTool.exe\",\"projectDir\":\"../src/hello-tool\"},
 {\"id\":\"notes-app\",\"name\":\"Notes App\",\"nameFr\":\"Bloc-notes\",\"releasesDir\":\"notes-app\",
  \"liveExePath\":\"../installs/notes-app/Notes.exe\",\"projectDir\":\"\",
  \"blurb\":\"Quick notes, shared between windows.\",\"blurbFr\":\"Notes rapides, partagées entre les fenêtres.\"},
 {\"id\":\"desk-clock\",\"name\":\"Desk Clock\",\"nameFr\":\"Horloge\",\"releasesDir\":\"desk-clock\",
  \"liveExePath\":\"../installs/desk-clock/DeskClock.exe\",\"projectDir\":\"\"}"

# Remote Desktop: the stand-in native app, under the id the support and firewall code look for;
# from 0.3.1 the program runs its --check-firewall after an install.
if [ -x "$rda" ]; then
    release remote-desktop-app RemoteDesktopApp.exe 0.3.9 2026-09-14 ",\"notes\":\"Host mode for support sessions.\""
    release remote-desktop-app RemoteDesktopApp.exe 0.3.10 2026-11-02 ",\"notes\":\"Publishes its pairing file at once.\""
    releases remote-desktop-app
    apps+=",
 {\"id\":\"remote-desktop-app\",\"name\":\"Remote Desktop\",\"nameFr\":\"Bureau à distance\",\"releasesDir\":\"remote-desktop-app\",
  \"liveExePath\":\"../installs/remote-desktop-app/RemoteDesktopApp.exe\",\"projectDir\":\"\"}"
fi
printf '{"apps":[%s\n]}\n' "$apps" > "$root/manifest.json"
echo "$root"
