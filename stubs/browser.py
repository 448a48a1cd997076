#!/usr/bin/env python3
# Stand-in for the browser and its extension, the host that starts GPALRestAPI.exe. Like the browser,
# it starts the built exe (under mono) with pipes on its standard input and output and speaks native
# messaging over them: a 4-byte little-endian length, then UTF-8 JSON. It prints each message the
# program sends and answers each relayed command with a JSON object echoing the message and data it
# got. Ctrl+C sends "die", which ends the program.
# Usage, from the project's root after `dotnet build src`: python3 stubs/browser.py [PORT]
import json, os, struct, subprocess, sys

exe = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "bin", "Debug", "net48", "GPALRestAPI.exe")
host = subprocess.Popen(["mono", exe] + sys.argv[1:], stdin=subprocess.PIPE, stdout=subprocess.PIPE, start_new_session=True)


def send(message):
    data = json.dumps(message).encode("utf-8")
    host.stdin.write(struct.pack("<I", len(data)) + data)
    host.stdin.flush()


try:
    while True:
        head = host.stdout.read(4)
        if len(head) < 4:
            break
        message = json.loads(host.stdout.read(struct.unpack("<I", head)[0]).decode("utf-8"))
        print("extension got:", json.dumps(message)[:500], flush=True)
        # The program waits on no answer to these two.
        if message.get("message") not in ("set-port", "upload"):
            send({"message": message.get("message"), "data": message.get("data")})
except KeyboardInterrupt:
    pass
finally:
    try:
        send("die")
    except OSError:
        pass
    print("GPALRestAPI exited with", host.wait(), flush=True)
