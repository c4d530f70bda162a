#!/usr/bin/env python3
"""Stand-in for tailscale.exe (<ProgramFiles>\\Tailscale\\tailscale.exe, a path relative to the working
directory under Mono): status [--json], up [--timeout D] [--authkey K], down, debug prefs,
set --accept-dns=true|false. It answers from <stand-ins>/state/tailscale.json; edit BackendState there
(NeedsLogin, Stopped, Running) to put the client in another state."""
import json, os, socket, sys, uuid

ROOT = os.environ.get("APPUPDATER_STANDINS") or os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
STATE = os.path.join(ROOT, "state", "tailscale.json")


def load():
    try:
        with open(STATE, encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return {"BackendState": "NeedsLogin", "CorpDNS": True, "HostName": socket.gethostname(),
                "TailscaleIPs": ["100.64.0.1"]}


def save(s):
    with open(STATE, "w", encoding="utf-8") as f:
        json.dump(s, f, indent=2)


def main(argv):
    s = load()
    cmd = argv[:2] if argv[:1] == ["debug"] else argv[:1]
    rest = argv[len(cmd):]
    if cmd == ["status"]:
        if "--json" in rest:
            print(json.dumps({"BackendState": s["BackendState"], "AuthURL": s.get("AuthURL", ""),
                              "Self": {"HostName": s["HostName"], "TailscaleIPs": s["TailscaleIPs"],
                                       "Online": s["BackendState"] == "Running"}}, indent=2))
            return 0
        if s["BackendState"] != "Running":
            print("Tailscale is stopped." if s["BackendState"] == "Stopped" else "Logged out.")
            return 1
        print("%-15s %-20s %s" % (s["TailscaleIPs"][0], s["HostName"].lower(), "windows   -"))
        return 0
    if cmd == ["up"]:
        if any(a.startswith("--authkey") for a in rest) or s["BackendState"] == "Stopped":
            s["BackendState"] = "Running"
            s.pop("AuthURL", None)
        if s["BackendState"] == "NeedsLogin":
            # Like the real client: the sign-in address, and no connection until someone signs in there.
            s["AuthURL"] = s.get("AuthURL") or "https://login.tailscale.com/a/" + uuid.uuid4().hex[:12]
            save(s)
            print("\nTo authenticate, visit:\n\n\t%s\n" % s["AuthURL"], file=sys.stderr)
            print("timeout waiting for Tailscale service to enter a Running state; check Tailscale service logs",
                  file=sys.stderr)
            return 1
        save(s)
        return 0
    if cmd == ["down"]:
        s["BackendState"] = "Stopped" if s["BackendState"] == "Running" else s["BackendState"]
        save(s)
        return 0
    if cmd == ["debug", "prefs"]:
        print(json.dumps({"ControlURL": "https://controlplane.tailscale.com", "RouteAll": False,
                          "CorpDNS": s["CorpDNS"], "WantRunning": s["BackendState"] == "Running",
                          "LoggedOut": s["BackendState"] == "NeedsLogin", "Hostname": ""}, indent=2))
        return 0
    if cmd == ["set"] and rest:
        for a in rest:
            if a.startswith("--accept-dns="):
                value = a.split("=", 1)[1].lower()
                if value not in ("true", "false"):
                    print('invalid boolean value "%s" for -accept-dns' % value, file=sys.stderr)
                    return 2
                s["CorpDNS"] = value == "true"
            else:
                print("flag provided but not defined: " + a.split("=")[0], file=sys.stderr)
                return 2
        save(s)
        return 0
    print("tailscale: unknown subcommand %r" % " ".join(argv), file=sys.stderr)
    return 2


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
