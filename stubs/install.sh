#!/usr/bin/env bash
# Lays the stand-ins out in one folder, DIR, where the program finds them when a run uses DIR as its working
# directory (the relative Windows paths) and DIR/bin on PATH (the programs started by bare name):
#   WindowsPowerShell/v1.0/powershell.exe  Tailscale/tailscale.exe  drivers/etc/hosts (the Windows hosts file)
#   bin/  schtasks.exe conhost.exe explorer.exe osk.exe xdg-open
#   lib/libwinapi-standin.so   advapi32 Cred* and mpr WNet*, reached through the dllmap in mono-config
#   mono-config                Mono's own config plus that dllmap (MONO_CONFIG), so every copy of the exe reaches it
#   pwsh/                      PowerShell 7.6.10 (NuGet's PowerShell dotnet tool), with the prelude as its profile
#   servers/                   github_api.py mcp_server.py pihole.py listen.py
#   payloads/RemoteDesktopApp.exe   the Remote Desktop app for the sample feed
#   state/                     what the stand-ins keep and record
#   env.sh                     the environment of a run: . DIR/env.sh && cd DIR && mono .../AppUpdater.exe
# Usage: stubs/install.sh DIR   (again on the same DIR: refreshes the stand-ins, keeps state/ and pwsh/)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "${1:?usage: install.sh DIR}"
dir=$(cd "$1" && pwd)
mkdir -p "$dir"/{bin,lib,payloads,servers,state,Tailscale,WindowsPowerShell/v1.0,drivers/etc}
install -m 755 "$here/powershell.sh" "$dir/WindowsPowerShell/v1.0/powershell.exe"
install -m 755 "$here/tailscale.py" "$dir/Tailscale/tailscale.exe"
install -m 755 "$here/schtasks.py" "$dir/bin/schtasks.exe"
install -m 755 "$here/conhost.sh" "$dir/bin/conhost.exe"
for name in explorer.exe osk.exe xdg-open; do install -m 755 "$here/opened.sh" "$dir/bin/$name"; done
install -m 755 "$here"/{github_api,mcp_server,pihole,listen}.py "$dir/servers/"
gcc -shared -fPIC -O2 -o "$dir/lib/libwinapi-standin.so" "$here/winapi.c" -ldl
gcc -O2 -o "$dir/payloads/RemoteDesktopApp.exe" "$here/remote_desktop_app.c"
# Mono's system config with the two Windows DLLs mapped to the stand-in library, for every exe Mono runs.
sed "s#</configuration>#\t<dllmap dll=\"advapi32.dll\" target=\"$dir/lib/libwinapi-standin.so\" os=\"!windows\" />\n\t<dllmap dll=\"mpr.dll\" target=\"$dir/lib/libwinapi-standin.so\" os=\"!windows\" />\n</configuration>#" \
  /etc/mono/config > "$dir/mono-config"
[ -f "$dir/drivers/etc/hosts" ] || printf '127.0.0.1 localhost\n' > "$dir/drivers/etc/hosts"
[ -x "$dir/pwsh/pwsh" ] || dotnet tool install --tool-path "$dir/pwsh" PowerShell --version 7.6.10 >/dev/null
export POWERSHELL_TELEMETRY_OPTOUT=1 POWERSHELL_UPDATECHECK=Off
cp "$here/powershell-prelude.ps1" "$("$dir/pwsh/pwsh" -NoProfile -NonInteractive -Command '$PSHOME')/profile.ps1"

# Name lookups read the stand-in hosts file (the one the NAS-name repair writes) through nss_wrapper,
# when the libnss-wrapper package is there. Every fixed address the program names points at the loopback
# range: NAS .1 (LAN) and .2 (tailnet), Pi and Pi-hole .3 (LAN) and .4 (tailnet), MCP bridge .5, internet
# probes .6 and .7.
nss=$(find /usr/lib /lib -name libnss_wrapper.so 2>/dev/null | head -n1)
[ -z "$nss" ] || nss="export LD_PRELOAD=$nss NSS_WRAPPER_HOSTS=$dir/drivers/etc/hosts"
cat > "$dir/env.sh" <<EOF
export APPUPDATER_STANDINS=$dir MONO_IOMAP=all MONO_CONFIG=$dir/mono-config
export PATH=$dir/bin:\$PATH LD_LIBRARY_PATH=$dir/lib\${LD_LIBRARY_PATH:+:\$LD_LIBRARY_PATH}
$nss
export APPUPDATER_NAS_HOSTS=127.0.0.2,127.0.0.1 APPUPDATER_NAS_LAN_IP=127.0.0.1 APPUPDATER_NAS_TAILNET_IP=127.0.0.2
export APPUPDATER_TAILNET_RESOLVERS=127.0.0.4,127.0.0.2 APPUPDATER_DNS_PROBE_NAMES=localhost APPUPDATER_INTERNET_PROBES=127.0.0.6,127.0.0.7
export APPUPDATER_PIHOLE_HOSTS=127.0.0.3,127.0.0.4 APPUPDATER_PI_MCP_URLS=http://127.0.0.3:8000,http://127.0.0.4:8000
export APPUPDATER_MCP_BRIDGE_HOSTS=127.0.0.5 APPUPDATER_GITHUB_API=http://127.0.0.1:8787
EOF
echo "stand-ins ready in $dir: . $dir/env.sh"
