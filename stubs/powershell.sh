#!/usr/bin/env bash
# Stand-in for Windows PowerShell, <SystemDirectory>\WindowsPowerShell\v1.0\powershell.exe (a path relative
# to the working directory under Mono, where SystemDirectory is ""). It hands the script, unchanged, to real
# PowerShell 7 (NuGet's PowerShell dotnet tool 7.6.10, which install.sh puts in <stand-ins>/pwsh). That
# PowerShell loads powershell-prelude.ps1 as its all-users profile: the Windows-only commands the program's
# scripts call (scheduled tasks, Get-NetTCPConnection, Get-CimInstance, Get-PhysicalDisk, Get-Counter,
# ipconfig) act there on files under <stand-ins>/state, and Start-Process runs a .NET exe under mono.
# Elevation (Verb "runas") needs nothing: the script runs with this process's rights. Each call is logged
# to <stand-ins>/state/powershell.log.
root="${APPUPDATER_STANDINS:-$(cd "$(dirname "$0")/../.." && pwd)}"
export APPUPDATER_STANDINS="$root" TEMP="${TEMP:-${TMPDIR:-/tmp}}"
export USERNAME="${USERNAME:-$(id -un)}"
export POWERSHELL_TELEMETRY_OPTOUT=1 POWERSHELL_UPDATECHECK=Off DOTNET_CLI_TELEMETRY_OPTOUT=1
args=() note=""
while [ $# -gt 0 ]; do
  case "${1,,}" in
    # -NoProfile would skip the prelude; a window style means nothing here.
    -noprofile) shift ;;
    -windowstyle) shift 2 ;;
    -encodedcommand | -enc | -e)
      note=$(printf %s "$2" | base64 -d | iconv -f UTF-16LE -t UTF-8 | tr '\n' ' ' | cut -c1-300)
      args+=("$1" "$2"); shift 2 ;;
    -file | -f | -command | -c) note="$*"; args+=("$@"); break ;;
    *) args+=("$1"); shift ;;
  esac
done
printf '%s\t%s\n' "$(date '+%F %T')" "$note" >> "$root/state/powershell.log"
exec "$root/pwsh/pwsh" "${args[@]}"
