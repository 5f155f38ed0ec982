#!/usr/bin/env python3
# Stand-in for the MapleLeaf core Windows service: serves its two named pipes as .NET does on
# Unix (sockets CoreFxPipe_NAME in the temp folder). MapleLeafPipe1 (core -> tray agent) sends
# each line appended to MapleLeaf.send beside this file; MapleLeafPipe2 (tray agent -> core)
# logs each message received to MapleLeaf.log beside this file.
import os, socket, tempfile, threading, time

here = os.path.dirname(os.path.abspath(__file__))
def log(text):
    with open(os.path.join(here, "MapleLeaf.log"), "a") as f:
        f.write(time.strftime("%H:%M:%S ") + text + "\n")

def serve(name, handle):
    path = os.path.join(tempfile.gettempdir(), "CoreFxPipe_" + name)
    if os.path.exists(path):
        os.unlink(path)
    server = socket.socket(socket.AF_UNIX)
    server.bind(path)
    server.listen()
    while True:
        threading.Thread(target=handle, args=(server.accept()[0],), daemon=True).start()

def send(conn):
    source = os.path.join(here, "MapleLeaf.send")
    open(source, "a").close()
    with open(source) as f, conn:
        f.seek(0, 2)
        while True:
            line = f.readline()
            if line:
                conn.sendall(line.encode())
                log("sent " + line.strip())
            else:
                time.sleep(0.2)

def receive(conn):
    with conn, conn.makefile() as f:
        for line in f:
            log("received " + line.strip())

log("core started")
threading.Thread(target=serve, args=("MapleLeafPipe1", send), daemon=True).start()
serve("MapleLeafPipe2", receive)
