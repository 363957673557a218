#!/usr/bin/env python3
# Stand-in for a Windows browser (Chrome, Edge, Brave, Vivaldi) and for xdg-open, so that the
# version check runs on Linux. Not a browser: it only records windows, tabs and opened links in
# $STANDIN_DIR/browser.json, which stubs/powershell.py reads and changes.
#   chrome.exe --new-window --start-maximized [--profile-directory=X] URL...  adds a window, a tab per URL
#   xdg-open URL                                                              records the link
import contextlib
import fcntl
import json
import os
import sys


@contextlib.contextmanager
def state():
    """The shared state, locked while in use and written back afterwards."""
    path = os.path.join(os.environ["STANDIN_DIR"], "browser.json")
    with open(path + ".lock", "w") as lock:
        fcntl.flock(lock, fcntl.LOCK_EX)
        data = {"next": 1000, "windows": [], "opened": []}
        if os.path.exists(path):
            with open(path) as f:
                data = json.load(f)
        yield data
        # Replaced whole, so that a reader never sees half a file.
        with open(path + ".new", "w") as f:
            json.dump(data, f, indent=1)
        os.replace(path + ".new", path)


def main(args):
    # Windows would see only what follows the last backslash, e.g. chrome.exe.
    name = os.path.basename(sys.argv[0]).split("\\")[-1].lower()
    with state() as s:
        if name == "xdg-open":
            s["opened"] += args
            return
        s["next"] += 1
        window = {"hwnd": str(s["next"]), "process": name[:-4] if name.endswith(".exe") else name, "tabs": []}
        for url in (a for a in args if not a.startswith("--")):
            s["next"] += 1
            window["tabs"].append({"url": url, "runtimeId": "42.%s.%d" % (window["hwnd"], s["next"])})
        s["windows"].append(window)


if __name__ == "__main__":
    main(sys.argv[1:])
