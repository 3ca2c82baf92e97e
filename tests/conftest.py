"""Runs the built launcher as a user does (mono, under the X server of xvfb-run) and reads what it
did from its log, the ports and the X windows."""
import ctypes
import json
import os
import re
import signal
import socket
import subprocess
import time
import urllib.request
from pathlib import Path

import pytest

BUILD = Path(__file__).resolve().parent.parent / "src" / "bin" / "Debug" / "net48"
SERVICE_PORT, BRIDGE_PORT = 8765, 8766
SHOW = {"type": "PHASEX_MODULE_HOST", "module": "chart-studio", "action": "show",
        "bounds": {"x": 200, "y": 100, "width": 800, "height": 500},
        "viewport": {"width": 1280, "height": 720}}


def wait_for(condition, what, timeout=30):
    deadline = time.monotonic() + timeout
    while time.monotonic() < deadline:
        value = condition()
        if value:
            return value
        time.sleep(0.2)
    raise AssertionError("timed out waiting for " + what)


def listening(port):
    with socket.socket() as probe:
        return probe.connect_ex(("127.0.0.1", port)) == 0


def get(url):
    with urllib.request.urlopen(url, timeout=5) as response:
        return response.read().decode("utf-8")


def x_windows(name):
    found = subprocess.run(["xdotool", "search", "--name", name], capture_output=True, text=True)
    return [int(line) for line in found.stdout.split()]


def x_info(window):
    """Map state, size and parent of an X window, or None once it is gone."""
    shown = subprocess.run(["xwininfo", "-children", "-stats", "-id", str(window)], capture_output=True, text=True)
    if shown.returncode:
        return None
    field = lambda pattern: re.search(pattern, shown.stdout).group(1)
    parent, root = int(field(r"Parent window id: (0x[0-9a-f]+)"), 16), int(field(r"Root window id: (0x[0-9a-f]+)"), 16)
    return {"state": field(r"Map State: (\w+)"),
            "size": (int(field(r"Width: (\d+)")), int(field(r"Height: (\d+)"))),
            "parent": None if parent == root else parent}


class XClientMessageEvent(ctypes.Structure):
    _fields_ = [("type", ctypes.c_int), ("serial", ctypes.c_ulong), ("send_event", ctypes.c_int),
                ("display", ctypes.c_void_p), ("window", ctypes.c_ulong), ("message_type", ctypes.c_ulong),
                ("format", ctypes.c_int), ("data", ctypes.c_long * 5)]


class XEvent(ctypes.Union):
    _fields_ = [("xclient", XClientMessageEvent), ("pad", ctypes.c_long * 24)]


def close_window(window):
    """What a window manager's close button sends: WM_PROTOCOLS / WM_DELETE_WINDOW."""
    xlib = ctypes.CDLL("libX11.so.6")
    xlib.XOpenDisplay.restype = ctypes.c_void_p
    xlib.XOpenDisplay.argtypes = [ctypes.c_char_p]
    xlib.XInternAtom.restype = ctypes.c_ulong
    xlib.XInternAtom.argtypes = [ctypes.c_void_p, ctypes.c_char_p, ctypes.c_int]
    xlib.XSendEvent.argtypes = [ctypes.c_void_p, ctypes.c_ulong, ctypes.c_int, ctypes.c_long, ctypes.POINTER(XEvent)]
    xlib.XCloseDisplay.argtypes = [ctypes.c_void_p]
    display = xlib.XOpenDisplay(None)
    event = XEvent()
    event.xclient.type = 33  # ClientMessage
    event.xclient.window = window
    event.xclient.message_type = xlib.XInternAtom(display, b"WM_PROTOCOLS", 0)
    event.xclient.format = 32
    event.xclient.data[0] = xlib.XInternAtom(display, b"WM_DELETE_WINDOW", 0)
    xlib.XSendEvent(display, window, 0, 0, ctypes.byref(event))
    xlib.XCloseDisplay(display)


class Desktop:
    def __init__(self, tmp_path):
        self.data = tmp_path / "data"
        self.env = dict(os.environ, XDG_DATA_HOME=str(self.data), PYTHONDONTWRITEBYTECODE="1")
        self.processes = []

    def spawn(self, args, **options):
        process = subprocess.Popen(args, env=options.pop("env", self.env), start_new_session=True,
                                   stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL, **options)
        self.processes.append(process)
        return process

    def launch(self, folder=BUILD):
        self.launcher = self.spawn(["mono", str(folder / "PhaseXDesktop.exe")], stdin=subprocess.PIPE)
        return self.launcher

    def log(self):
        path = self.data / "PHASEX" / "logs" / "desktop-launcher.log"
        return path.read_text() if path.exists() else ""

    def wait_log(self, text, timeout=30):
        wait_for(lambda: text in self.log(), repr(text) + " in the log", timeout)

    def post(self, message):
        """What the page posts with window.chrome.webview.postMessage."""
        line = message if isinstance(message, str) else json.dumps(message)
        self.launcher.stdin.write((line + "\n").encode("utf-8"))
        self.launcher.stdin.flush()

    def shell_window(self):
        return wait_for(lambda: x_windows("^PHASE X Desktop$"), "the PHASE X Desktop window")[0]

    def show_chart_studio(self, token, hand_off=False):
        """hand_off: the posted PID is a launcher that started Chart Studio and exits once its stdin closes."""
        command = [str(BUILD / "runtime" / "pythonw.exe"), "app/apps/phase-x-chart-studio/src/chart_studio.py", token]
        launcher = ["sh", "-c", '"$0" "$@" & read line'] if hand_off else []
        studio = self.spawn(launcher + command, cwd=BUILD, stdin=subprocess.PIPE if hand_off else None)
        window = wait_for(lambda: x_windows(r"^PHASE X Chart Studio \[%s\]$" % token), "the Chart Studio window")[0]
        self.post(dict(SHOW, pid=studio.pid, windowToken=token))
        self.wait_log("Chart Studio docked inside PHASE X. Launcher PID=%d" % studio.pid)
        return studio, window

    def native_bounds(self):
        found = re.findall(r"native=(-?\d+),(-?\d+),(\d+)x(\d+)", self.log())
        return tuple(int(value) for value in found[-1])

    def stop(self):
        for process in self.processes:
            try:
                os.killpg(process.pid, signal.SIGKILL)
            except ProcessLookupError:
                pass
            process.wait()


@pytest.fixture
def desktop(tmp_path):
    assert not listening(SERVICE_PORT) and not listening(BRIDGE_PORT), "ports 8765 and 8766 must be free"
    session = Desktop(tmp_path)
    yield session
    session.stop()
    wait_for(lambda: not listening(SERVICE_PORT) and not listening(BRIDGE_PORT), "ports 8765 and 8766 to be free")
