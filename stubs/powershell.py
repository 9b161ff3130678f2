#!/usr/bin/env python3
# Stand-in for Windows PowerShell running RECON's src/Ocr.ps1 and src/LiveWorker.ps1, with the
# Windows text reader replaced by Debian's tesseract-ocr (word boxes from its TSV output) and
# Windows Graphics Capture of a window replaced by ImageMagick's `import -window` on the X display.
# stubs/run links it where Mono starts Windows PowerShell: `WindowsPowerShell\v1.0\powershell.exe`
# in the current folder. The live worker answers the self-test requests of LiveSmoke ("image" and
# the "frame" capture of its own window); every other request needs Windows Graphics Capture.
import json, os, select, subprocess, sys, tempfile


def arguments(argv):
    named, flags, i = {}, set(), 0
    while i < len(argv):
        key = argv[i].lstrip("-").lower()
        if i + 1 < len(argv) and not argv[i + 1].startswith("-"):
            named[key] = argv[i + 1]
            i += 2
        else:
            flags.add(key)
            i += 1
    return named, flags


def read_text(path):
    """Reads one image with tesseract: an OcrResult with word boxes in image pixels."""
    try:
        out = subprocess.run(["tesseract", path, "stdout", "--psm", "4", "tsv"], capture_output=True, text=True, timeout=40)
    except (OSError, subprocess.TimeoutExpired) as e:
        return {"Ok": False, "Error": "Text reader failed: " + str(e), "Text": "", "Language": "", "Words": []}
    if out.returncode != 0:
        return {"Ok": False, "Error": "Text reader failed: " + out.stderr.strip()[-300:], "Text": "", "Language": "", "Words": []}
    words, lines = [], {}
    for row in out.stdout.splitlines()[1:]:
        cells = row.split("\t")
        if len(cells) < 12 or cells[0] != "5" or not cells[11].strip():
            continue
        left, top, width, height = (int(v) for v in cells[6:10])
        words.append({"Text": cells[11], "X": left, "Y": top, "W": width, "H": height})
        lines.setdefault(tuple(cells[1:5]), []).append(cells[11])
    return {"Ok": True, "Error": None, "Text": "\r\n".join(" ".join(v) for v in lines.values()), "Language": "eng", "Words": words}


def capture(window, area):
    """Captures an X window by id, crops the area (fractions of the window) and reads it."""
    with tempfile.TemporaryDirectory() as tmp:
        shot = os.path.join(tmp, "window.png")
        got = subprocess.run(["import", "-window", str(window), shot], capture_output=True, text=True, timeout=20)
        if got.returncode != 0:
            raise RuntimeError("Window capture failed: " + got.stderr.strip()[-300:])
        size = subprocess.run(["identify", "-format", "%w %h", shot], capture_output=True, text=True, check=True).stdout.split()
        width, height = int(size[0]), int(size[1])
        x, y = int(float(area.get("X", 0)) * width), int(float(area.get("Y", 0)) * height)
        w, h = max(1, int(float(area.get("W", 1)) * width)), max(1, int(float(area.get("H", 1)) * height))
        crop = os.path.join(tmp, "area.png")
        subprocess.run(["convert", shot, "-crop", "%dx%d+%d+%d" % (w, h, x, y), "+repage", crop], check=True, timeout=20)
        return width, height, read_text(crop)


def window_exists(window):
    return subprocess.run(["xwininfo", "-id", str(window)], capture_output=True).returncode == 0


def answer(request, parent, self_test):
    req = {k.lower(): v for k, v in request.items()}
    action = str(req.get("action") or "").lower()
    if action == "image":
        board = read_text(req.get("path") or "")
        return {"Ok": True, "Status": "image", "Board": board}
    if action == "frame" and "hwnd" in req and self_test:
        window = int(req["hwnd"])
        # The window must exist and be named by the process that started this worker; X keeps no
        # owner process for a Mono window.
        if int(req.get("pid") or 0) != parent or not window_exists(window):
            return {"Ok": True, "Status": "window_unavailable"}
        width, height, board = capture(window, req.get("area") or {})
        return {"Ok": True, "Status": "frame", "Width": width, "Height": height, "Board": board}
    return {"Ok": False, "Error": "The '" + action + "' request needs Windows Graphics Capture and the Windows text reader."}


def alive(pid):
    try:
        os.kill(pid, 0)
        return True
    except OSError:
        return False


def worker(named, flags):
    parent = int(named.get("parentid", "0"))
    send = lambda reply: (sys.stdout.write(json.dumps(reply) + "\n"), sys.stdout.flush())
    send({"Ok": True, "Status": "ready"})
    while alive(parent):
        if not select.select([sys.stdin], [], [], 1.0)[0]:
            continue
        line = sys.stdin.readline()
        if not line:
            return
        try:
            request = json.loads(line)
            if str(request.get("Cmd") or request.get("cmd") or "").lower() == "quit":
                return
            send(answer(request, parent, "selftest" in flags))
        except Exception as e:
            send({"Ok": False, "Error": str(e)})


def main():
    argv = sys.argv[1:]
    script = os.path.basename(argv[argv.index("-File") + 1].replace("\\", "/")) if "-File" in argv else ""
    named, flags = arguments(argv[argv.index("-File") + 2:] if script else [])
    if script == "Ocr.ps1":
        result = read_text(named.get("imagepath", ""))
        with open(named["outputpath"], "w", encoding="utf-8") as out:
            json.dump(result, out)
        return 0
    if script == "LiveWorker.ps1":
        worker(named, flags)
        return 0
    sys.stderr.write("Only src/Ocr.ps1 and src/LiveWorker.ps1 are stood in for.\n")
    return 1


if __name__ == "__main__":
    sys.exit(main())
