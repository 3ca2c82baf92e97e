import json
import shutil
import sys
import time

from conftest import BRIDGE_PORT, BUILD, SERVICE_PORT, SHOW, close_window, get, listening, wait_for, x_info

SERVICE_URL = "http://127.0.0.1:8765/"
STATUS_URL = "http://127.0.0.1:8766/api/status"


def test_launcher_starts_service_and_bridge_and_closing_stops_them(desktop):
    launcher = desktop.launch()
    desktop.wait_log("Navigation requested: " + SERVICE_URL)
    assert "PHASE X" in get(SERVICE_URL)
    status = json.loads(get(STATUS_URL))
    assert status["entitlement"] is True
    assert status["allowedOrigins"] == ["https://staging.example", "https://workspace.example", "https://www.workspace.example"]

    close_window(desktop.shell_window())
    desktop.wait_log("Desktop shell closed.")
    wait_for(lambda: launcher.poll() is not None, "the launcher to exit")
    wait_for(lambda: not listening(SERVICE_PORT) and not listening(BRIDGE_PORT), "service and bridge to stop")


def test_running_service_and_bridge_are_reused(desktop):
    desktop.spawn([sys.executable, "app/phase_x_runtime.py", "--host", "127.0.0.1", "--port", "8765"], cwd=BUILD)
    desktop.spawn([sys.executable, "-m", "phasex_local_bridge"], cwd=BUILD / "app" / "web_bridge",
                  env=dict(desktop.env, PHASEX_BRIDGE_PORT="8766"))
    wait_for(lambda: listening(SERVICE_PORT) and listening(BRIDGE_PORT), "the test's own service and bridge")

    desktop.launch()
    desktop.wait_log("Navigation requested: " + SERVICE_URL)
    log = desktop.log()
    assert "PHASE X Web Bridge is already running on port 8766." in log
    assert "attempting bundled runtime startup" not in log
    assert "Web Bridge startup requested" not in log

    close_window(desktop.shell_window())
    desktop.wait_log("Desktop shell closed.")
    assert "PHASE X" in get(SERVICE_URL)  # not the launcher's to stop


def test_missing_runtime_shows_dialog_and_no_shell(desktop, tmp_path):
    copy = tmp_path / "PHASE X"
    shutil.copytree(BUILD, copy)
    (copy / "runtime" / "pythonw.exe").unlink()

    launcher = desktop.launch(copy)
    dialog = desktop.shell_window()  # the message box carries the same title
    assert "attempting bundled runtime startup" in desktop.log()
    close_window(dialog)
    wait_for(lambda: launcher.poll() is not None, "the launcher to exit")
    assert "Opening desktop shell" not in desktop.log()
    assert not listening(SERVICE_PORT)


def test_chart_studio_is_docked_resized_hidden_and_stopped(desktop):
    desktop.launch()
    desktop.wait_log("Navigation requested: " + SERVICE_URL)
    studio, window = desktop.show_chart_studio("T4")
    shown = dict(SHOW, pid=studio.pid, windowToken="T4")
    width, height = desktop.native_bounds()[2:]
    wait_for(lambda: x_info(window)["size"] == (width, height), "Chart Studio at the host's size")
    assert x_info(window)["parent"] is not None

    desktop.post(dict(shown, action="resize", bounds={"x": 40, "y": 30, "width": 400, "height": 300}))
    desktop.wait_log("CSS=40,30,400x300")
    width, height = desktop.native_bounds()[2:]
    wait_for(lambda: x_info(window)["size"] == (width, height), "Chart Studio resized")

    desktop.post(dict(shown, action="hide"))
    wait_for(lambda: x_info(window)["state"] == "IsUnMapped", "Chart Studio hidden")
    desktop.post(dict(shown, module="another-module", action="show", bounds={"x": 300, "y": 200, "width": 500, "height": 400}))
    desktop.post(dict(shown, action="resize", bounds={"x": 60, "y": 50, "width": 600, "height": 300}))
    desktop.wait_log("CSS=60,50,600x300")
    assert "CSS=300,200" not in desktop.log()
    assert x_info(window)["state"] == "IsUnMapped"

    desktop.post(shown)
    wait_for(lambda: x_info(window)["state"] == "IsViewable", "Chart Studio shown again")
    desktop.post(dict(shown, action="stop"))
    wait_for(lambda: studio.poll() is not None, "the Chart Studio process to end")
    desktop.wait_log("Chart Studio process stopped with the PHASE X workspace session.")


def test_killed_chart_studio_hides_the_host_panel(desktop):
    desktop.launch()
    desktop.wait_log("Navigation requested: " + SERVICE_URL)
    studio, window = desktop.show_chart_studio("T5")
    host = wait_for(lambda: x_info(window)["parent"], "Chart Studio docked")
    wait_for(lambda: x_info(host)["state"] == "IsViewable", "the host panel shown")

    studio.kill()
    studio.wait()
    wait_for(lambda: x_info(host)["state"] == "IsUnMapped", "the host panel hidden", timeout=5)


def test_chart_studio_handed_off_by_its_launcher_stays_docked_and_is_stopped(desktop):
    desktop.launch()
    desktop.wait_log("Navigation requested: " + SERVICE_URL)
    launcher, window = desktop.show_chart_studio("T6", hand_off=True)
    host = wait_for(lambda: x_info(window)["parent"], "Chart Studio docked")
    launcher.stdin.close()
    launcher.wait()
    time.sleep(1.5)  # three guard ticks
    assert x_info(host)["state"] == "IsViewable"

    desktop.post(dict(SHOW, action="stop"))
    wait_for(lambda: x_info(window) is None, "the Chart Studio window to close", timeout=10)


def test_external_links(desktop):
    desktop.launch()
    desktop.wait_log("Navigation requested: " + SERVICE_URL)
    desktop.post("open https://example.org/")
    desktop.post("open file:///etc/hosts")
    desktop.wait_log("External link ignored: file:///etc/hosts")
    assert "External link ignored: https://example.org/" not in desktop.log()
