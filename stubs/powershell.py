#!/usr/bin/env python3
# Stand-in for Windows PowerShell running the version check's scripts (src/Scripts/*.ps1), so that
# it runs on Linux. It checks PowerShellRunner's framing, tells the enum, capture and close scripts
# apart by their environment variables, does their work on the stand-in browser's state
# ($STANDIN_DIR/browser.json, see browser.py) and prints the JSON that the real script prints.
import base64
import json
import os
import sys

sys.path.insert(0, os.path.dirname(os.path.realpath(__file__)))
from browser import state  # noqa: E402

env = os.environ


def read_framing():
    """-EncodedCommand must carry base64 of UTF-16LE that reads stdin, and stdin base64 of UTF-8."""
    args = sys.argv[1:]
    try:
        boot = base64.b64decode(args[args.index("-EncodedCommand") + 1], validate=True).decode("utf-16-le")
        script = base64.b64decode(sys.stdin.read().strip(), validate=True).decode("utf-8")
    except (ValueError, IndexError) as e:
        sys.exit("powershell stand-in: bad framing: %s" % e)
    if "[Console]::In.ReadToEnd()" not in boot:
        sys.exit("powershell stand-in: the bootstrap does not run a script from stdin")
    # Each script reads every parameter it is given, which tells a wrong script apart.
    unread = [k for k in env if k.startswith("PM_") and "$env:" + k not in script]
    if unread:
        sys.exit("powershell stand-in: the script does not read " + ", ".join(unread))


def window(s):
    return next((w for w in s["windows"] if w["hwnd"] == env["PM_BROWSER_HWND"]), None)


def enum(s):
    # On Linux ProcessName keeps the whole "local\Google\...\chrome" of the stand-in's path.
    name = env["PM_BROWSER_PROCESS"].split("\\")[-1]
    windows = [w for w in s["windows"] if w["process"] == name]
    candidates = [w for w in windows if w["hwnd"] not in env["PM_KNOWN_HWNDS"].split(",")]
    fits = [w for w in candidates if len(w["tabs"]) == int(env["PM_EXPECTED_TAB_COUNT"])]
    if len(fits) == 1 and env["PM_MAXIMIZE"] == "1":
        fits[0]["maximized"] = True
    return {"windows": [w["hwnd"] for w in windows], "candidates": [w["hwnd"] for w in candidates],
            "picked": fits[0]["hwnd"] if len(fits) == 1 else ""}


def capture(s):
    w = window(s)
    if w is None or len(w["tabs"]) != int(env["PM_EXPECTED_TAB_COUNT"]):
        return {"ok": False, "error": "확인용 브라우저 창의 탭 수가 예상과 다릅니다."}
    return {"ok": True, "tabs": [{"position": i + 1, "runtimeId": t["runtimeId"]} for i, t in enumerate(w["tabs"])]}


def close(s):
    w = window(s)
    if w is None:
        return {"ok": True, "closed": False, "reason": "window-missing"}
    tabs = w["tabs"]
    size = len(tabs)
    if env["PM_TARGET_RUNTIME_ID"]:
        index = next((i for i, t in enumerate(tabs) if t["runtimeId"] == env["PM_TARGET_RUNTIME_ID"]), -1)
        if index < 0:
            return {"ok": True, "closed": False, "reason": "tab-missing", "actualSize": size}
    elif env["PM_ALLOW_POSITION"] == "1" and size == int(env["PM_EXPECTED_TAB_COUNT"]):
        index = int(env["PM_TAB_POSITION"])
    else:
        return {"ok": True, "closed": False, "reason": "layout-changed", "actualSize": size}
    del tabs[index]
    # The browser closes a window with its last tab.
    if not tabs:
        s["windows"].remove(w)
    return {"ok": True, "closed": True, "actualSize": size, "targetPosition": index + 1}


read_framing()
with state() as s:
    result = enum(s) if "PM_BROWSER_PROCESS" in env else close(s) if "PM_TAB_POSITION" in env else capture(s)
print(json.dumps(result, ensure_ascii=False))
