#!/usr/bin/env python3
# Stands in for the browser's side of native messaging, for a try by hand: starts the host, sends
# the JSON messages it is given (one a line, from a file or stdin) framed as the browser frames
# them (4-byte little-endian length, then UTF-8 JSON), and prints every reply, one a line.
# Usage: python3 browser.py MESSAGES_FILE|- HOST_COMMAND...
#   e.g. python3 browser.py session.jsonl mono NativeClientBackend.exe
# Each message waits for its reply before the next is sent; after GetThumbnails it also waits
# (10 s at most) for the LoadedThumbnails messages that cover all the files asked for. At the end
# it closes the host's stdin and waits for the host to end.
import json
import struct
import subprocess
import sys
import threading


def main(args):
    if len(args) < 2:
        sys.exit("usage: browser.py MESSAGES_FILE|- HOST_COMMAND...")
    lines = sys.stdin if args[0] == "-" else open(args[0], encoding="utf-8")
    host = subprocess.Popen(args[1:], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    waiting = {"replies": 0, "thumbnails": 0, "ended": False}
    changed = threading.Condition()

    def read_replies():
        while len(head := host.stdout.read(4)) == 4:
            reply = json.loads(host.stdout.read(struct.unpack("<I", head)[0]).decode("utf-8"))
            print("<", json.dumps(reply), flush=True)
            with changed:
                if reply.get("Header") == "LoadedThumbnails":
                    waiting["thumbnails"] -= len(reply["Body"].get("Thumbnails", {}))
                else:
                    waiting["replies"] -= 1
                changed.notify_all()
        with changed:
            waiting["ended"] = True
            changed.notify_all()

    reader = threading.Thread(target=read_replies)
    reader.start()
    for line in lines:
        if line.strip():
            message = json.loads(line)
            data = json.dumps(message).encode("utf-8")
            with changed:
                waiting["replies"] += 1
                if message.get("Header") == "GetThumbnails":
                    waiting["thumbnails"] = len(message["Body"]["Files"])
            print(">", data.decode("utf-8"), flush=True)
            host.stdin.write(struct.pack("<I", len(data)) + data)
            host.stdin.flush()
            with changed:
                changed.wait_for(lambda: waiting["ended"] or waiting["replies"] == 0 and waiting["thumbnails"] <= 0, 10)
    host.stdin.close()
    reader.join()
    return host.wait()


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
