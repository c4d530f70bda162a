#!/usr/bin/env python3
"""Stand-in for schtasks.exe: /query [/tn NAME] [/xml], /run /tn NAME, /end /tn NAME,
/create /tn NAME /tr "COMMAND" [/sc KIND] [/f], /delete /tn NAME [/f].
Tasks live in <stand-ins>/state/tasks.json, the file the PowerShell stand-in's Register-ScheduledTask
writes. /run starts the task's program (found on PATH) with its arguments and keeps its pid for /end."""
import json, os, shlex, signal, subprocess, sys
from xml.sax.saxutils import escape

ROOT = os.environ.get("APPUPDATER_STANDINS") or os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
TASKS = os.path.join(ROOT, "state", "tasks.json")


def load():
    try:
        with open(TASKS, encoding="utf-8-sig") as f:
            return json.load(f) or {}
    except FileNotFoundError:
        return {}


def save(tasks):
    with open(TASKS, "w", encoding="utf-8") as f:
        json.dump(tasks, f, indent=2)


def running(task):
    try:
        os.kill(task.get("Pid") or 0, 0)
        return bool(task.get("Pid"))
    except OSError:
        return False


def split(command):
    # Windows command lines: double quotes group, backslashes are plain path characters.
    lex = shlex.shlex(command, posix=True)
    lex.whitespace_split, lex.escape = True, ""
    return list(lex)


def fail(text):
    print("ERROR: " + text)
    return 1


def main(argv):
    if not argv:
        return fail("Invalid syntax.")
    action, opts, i = argv[0].lower().replace("-", "/"), {}, 1
    while i < len(argv):
        key = argv[i].lower().replace("-", "/", 1)
        if key in ("/xml", "/f", "/v"):
            opts[key] = True
            i += 1
        elif key in ("/tn", "/tr", "/sc", "/fo", "/ru", "/rl") and i + 1 < len(argv):
            opts[key] = argv[i + 1]
            i += 2
        else:
            return fail("Invalid argument/option - '%s'." % argv[i])
    tasks, name = load(), opts.get("/tn", "").lstrip("\\")
    task = next((v for k, v in tasks.items() if k.lower() == name.lower()), None)
    if action == "/create":
        if not name or not opts.get("/tr"):
            return fail("Invalid syntax. Mandatory option '/tn' or '/tr' is missing.")
        if task is not None and not opts.get("/f"):
            return fail("Cannot create a file when that file already exists.")
        command = split(opts["/tr"])
        tasks[name] = {"Execute": command[0], "Arguments": subprocess.list2cmdline(command[1:]), "Trigger": opts.get("/sc", "ONCE")}
        save(tasks)
        print('SUCCESS: The scheduled task "%s" has successfully been created.' % name)
        return 0
    if action == "/query":
        if name and task is None:
            return fail("The system cannot find the file specified.")
        if opts.get("/xml"):
            for key, t in tasks.items():
                if not name or t is task:
                    print('<?xml version="1.0" encoding="UTF-16"?>\n'
                          '<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">\n'
                          '  <RegistrationInfo><Description>%s</Description><URI>\\%s</URI></RegistrationInfo>\n'
                          '  <Actions Context="Author"><Exec><Command>%s</Command><Arguments>%s</Arguments></Exec></Actions>\n'
                          '</Task>' % tuple(escape(s or "", {'"': "&quot;"}) for s in
                                            (t.get("Description"), key, t.get("Execute"), t.get("Arguments"))))
            return 0
        print("\nFolder: \\\n%-40s %-22s %s\n%s %s %s" % ("TaskName", "Next Run Time", "Status", "=" * 40, "=" * 22, "=" * 15))
        for key, t in tasks.items():
            if not name or t is task:
                print("%-40s %-22s %s" % (key, "N/A", "Running" if running(t) else "Ready"))
        return 0
    if task is None:
        return fail("The system cannot find the file specified." if name else "Invalid syntax. Mandatory option '/tn' is missing.")
    if action == "/run":
        log = open(os.path.join(ROOT, "state", "task-%s.log" % "".join(c if c.isalnum() else "_" for c in name)), "ab")
        try:
            p = subprocess.Popen([task["Execute"]] + split(task.get("Arguments") or ""), cwd=task.get("WorkingDirectory") or ROOT,
                                 stdin=subprocess.DEVNULL, stdout=log, stderr=log, start_new_session=True)
            task["Pid"], task["LastResult"] = p.pid, 267009  # 0x41301: the task is running
        except OSError as e:
            task["Pid"], task["LastResult"] = None, 2147942402  # 0x80070002: the program was not found
            log.write(("%s\n" % e).encode())
        save(tasks)
        print('SUCCESS: Attempted to run the scheduled task "%s".' % name)
        return 0
    if action == "/end":
        if not running(task):
            return fail('The scheduled task "%s" is not running.' % name)
        os.killpg(task["Pid"], signal.SIGTERM)
        task["Pid"], task["LastResult"] = None, 267014  # 0x41306: terminated by the user
        save(tasks)
        print('SUCCESS: The scheduled task "%s" has been terminated successfully.' % name)
        return 0
    if action == "/delete":
        del tasks[next(k for k in tasks if k.lower() == name.lower())]
        save(tasks)
        print('SUCCESS: The scheduled task "%s" was successfully deleted.' % name)
        return 0
    return fail("Invalid argument/option - '%s'." % argv[0])


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
