#!/usr/bin/env python3
"""Stand-in for the unit's own file system and its key matrix: lays out a fake root folder with
what the programs read and write under it (dev/shm/, the settings folder under opt/ that
StartUpSwitcher's ProductInfo.cs names, media/usb0/ and the sysfs
GPIO files sys/class/gpio/{export,unexport,gpioN/direction,gpioN/value}). Not the real board.

usage: sysroot.py ROOT [--keypad]
  A sensor or button is pressed by writing 0 into its gpioN/value file.
  --keypad also stands in for the 5x4 key matrix (selector pins 11 5 6 13 19, scan pins
  27 22 10 9, key id = selector index * 4 + scan index) and keeps running: each scan pin's value
  file becomes a FIFO, and each time it is opened one line is written to it: 0 when the
  selector whose value file holds 0 and this scan pin make a key listed in ROOT/keys, else 1.
  Press key 15: echo 15 > ROOT/keys     release: : > ROOT/keys
"""
import ctypes
import os
import re
import struct
import sys

PINS = [5, 6, 9, 10, 11, 13, 17, 19, 20, 22, 26, 27]
SELECTORS = [11, 5, 6, 13, 19]
SCANS = [27, 22, 10, 9]
IN_OPEN = 0x20


def settings_folder():
    """The settings folder under opt/ that ProductInfo writes to, read from its source."""
    source = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "StartUpSwitcher", "src", "ProductInfo.cs")
    with open(source, encoding="utf-8") as f:
        return re.search(r"opt\{Path\.DirectorySeparatorChar\}(\w+)\{", f.read()).group(1)


def lay_out(root):
    gpio = os.path.join(root, "sys", "class", "gpio")
    for folder in ("dev/shm", "opt/" + settings_folder(), "media/usb0", "sys/class/gpio"):
        os.makedirs(os.path.join(root, folder), exist_ok=True)
    for name in ("export", "unexport"):
        open(os.path.join(gpio, name), "w").close()
    for pin in PINS:
        os.makedirs(os.path.join(gpio, "gpio%d" % pin), exist_ok=True)
        with open(os.path.join(gpio, "gpio%d" % pin, "direction"), "w") as f:
            f.write("in")
        value = os.path.join(gpio, "gpio%d" % pin, "value")
        if os.path.exists(value) and not os.path.isfile(value):
            os.remove(value)
        with open(value, "w") as f:
            f.write("1\n")
    return gpio


def pressed_keys(root):
    try:
        with open(os.path.join(root, "keys")) as f:
            return {int(k) for k in f.read().split()}
    except (OSError, ValueError):
        return set()


def selector_low(gpio, pin):
    try:
        with open(os.path.join(gpio, "gpio%d" % pin, "value")) as f:
            return f.read().strip() == "0"
    except OSError:
        return False


def keypad(root, gpio):
    libc = ctypes.CDLL(None, use_errno=True)
    inotify = libc.inotify_init1(0)
    if inotify < 0:
        raise OSError(ctypes.get_errno(), "inotify_init1")
    watches = {}
    for scan_index, pin in enumerate(SCANS):
        path = os.path.join(gpio, "gpio%d" % pin, "value")
        os.remove(path)
        os.mkfifo(path)
        fd = os.open(path, os.O_RDWR | os.O_NONBLOCK)   # held open so readers never block on open
        wd = libc.inotify_add_watch(inotify, path.encode(), IN_OPEN)
        if wd < 0:
            raise OSError(ctypes.get_errno(), "inotify_add_watch")
        watches[wd] = (scan_index, fd)
    print("keypad ready", flush=True)
    while True:
        data = os.read(inotify, 4096)
        offset = 0
        while offset < len(data):
            wd, mask, _, length = struct.unpack_from("iIII", data, offset)
            offset += 16 + length
            if wd not in watches or not mask & IN_OPEN:
                continue
            scan_index, fd = watches[wd]
            keys = pressed_keys(root)
            low = any(selector_low(gpio, sel) and sel_index * 4 + scan_index in keys
                      for sel_index, sel in enumerate(SELECTORS))
            os.write(fd, b"0\n" if low else b"1\n")


def main(args):
    if not args or args[0].startswith("-"):
        print(__doc__)
        return 2
    root = args[0]
    gpio = lay_out(root)
    if "--keypad" in args[1:]:
        try:
            keypad(root, gpio)
        except KeyboardInterrupt:
            pass
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
