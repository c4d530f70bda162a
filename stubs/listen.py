#!/usr/bin/env python3
"""Stand-in for the ports the program only connects to, to see whether a host answers: the NAS's SMB port
(445), the tailnet DNS resolvers (TCP 53) and the public addresses of the internet probe (443). It accepts
and closes connections on each HOST:PORT given. Usage: listen.py 127.0.0.1:445 [127.0.0.2:53 ...]"""
import selectors, socket, sys

sel = selectors.DefaultSelector()
for spec in sys.argv[1:]:
    host, port = spec.rsplit(":", 1)
    s = socket.create_server((host, int(port)))
    sel.register(s, selectors.EVENT_READ)
while True:
    for key, _ in sel.select():
        conn, _ = key.fileobj.accept()
        conn.close()
