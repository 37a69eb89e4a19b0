"""Runs the built VersionChecker under Mono and Xvfb the way start.py launches it, against the stand-ins in stubs/."""
import os
import shutil
import signal
import subprocess
import time
import types
import pytest
import start

ARGS = "PARAM^" + start.KEY + "\n"


def wait_for(condition, timeout=30):
    end = time.time() + timeout
    while time.time() < end:
        result = condition()
        if result:
            return result
        time.sleep(0.2)
    raise AssertionError("timed out")


def read(path, mode="r"):
    with open(path, mode) as f:
        return f.read()


def windows(name):
    return wait_for(lambda: subprocess.run(["xdotool", "search", "--name", name],
                                           capture_output=True, text=True).stdout.split())


def run(path, args, error=False, meanwhile=None):
    """Starts VersionChecker and calls meanwhile; where an error is expected, presses OK in its Error window.
    Waits for its end."""
    process = start.launch(path, args)
    try:
        if meanwhile:
            meanwhile()
        if error:
            subprocess.run(["xdotool", "key", "--window", windows("^Error$")[0], "Return"], check=True)
        process.wait(timeout=30)
    finally:
        process.kill()


def recorded_args(vc):
    """Waits for the ESManager stand-in to record the arguments it was started with."""
    return wait_for(lambda: os.path.exists(vc.exe("ESManager.args")) and read(vc.exe("ESManager.args")))


@pytest.fixture
def vc(tmp_path):
    """ESManager10001.exe and ESManager.exe installed in root/Manager/ESManager/, the stand-in servers running."""
    vc = types.SimpleNamespace(root=str(tmp_path / "root"), ftp=str(tmp_path / "ftp"),
                               key_log=str(tmp_path / "key.log"), ftp_log=str(tmp_path / "ftp.log"))
    vc.path = start.install(vc.root)
    vc.folder = os.path.dirname(os.path.realpath(vc.path))
    vc.exe = lambda name: os.path.join(vc.folder, name)
    start.build_esmanager(vc.exe("ESManager10001.exe"))
    shutil.copy(vc.exe("ESManager10001.exe"), vc.exe("ESManager.exe"))
    os.makedirs(vc.ftp)
    assert not any(start.listening(int(server[1])) for server in (start.KEY_SERVER, start.FTP_SERVER)), "stand-ins run"
    vc.servers = [start.serve(start.KEY_SERVER, vc.key_log), start.serve(start.FTP_SERVER + [vc.ftp], vc.ftp_log)]
    yield vc
    for server in vc.servers:
        server.kill()
        server.wait()


def test_update_replaces_installed_version_and_starts_esmanager(vc):
    with start.zipfile.ZipFile(start.publish(vc.ftp, "10002"), "a") as zip:
        zip.writestr("ESManager.cfg", "second file")
    run(vc.path, ["PARAM"])
    assert recorded_args(vc) == ARGS
    files = set(os.listdir(vc.folder))
    assert {"ESManager10002.exe", "ESManager.cfg"} <= files
    assert not {"ESManager10001.exe", "ESManager10002.zip"} & files
    assert read(vc.exe("ESManager.exe"), "rb") == read(vc.exe("ESManager10002.exe"), "rb")


def focus_form_while_key_is_asked(vc):
    """Holds the key server's answer until VersionChecker's form has had the focus for a second."""
    vc.servers[0].send_signal(signal.SIGSTOP)
    for window in windows("^Form1$"):
        subprocess.run(["xdotool", "windowfocus", window])
    time.sleep(1)
    vc.servers[0].send_signal(signal.SIGCONT)


@pytest.mark.parametrize("focused", [False, True], ids=["unfocused", "form focused while the key is asked"])
def test_current_version_is_not_downloaded(vc, focused):
    start.publish(vc.ftp, "10001")
    installed = read(vc.exe("ESManager.exe"), "rb")
    run(vc.path, ["PARAM"], meanwhile=focused and (lambda: focus_form_while_key_is_asked(vc)))
    assert recorded_args(vc) == ARGS
    assert "RETR" not in read(vc.ftp_log)
    assert read(vc.exe("ESManager.exe"), "rb") == installed == read(vc.exe("ESManager10001.exe"), "rb")


@pytest.mark.parametrize("refused", ["V003 path without a backslash", "V002 no parameter"])
def test_refused_start_asks_no_key_and_starts_nothing(vc, refused):
    start.publish(vc.ftp, "10002")
    if refused.startswith("V003"):
        run(vc.exe("VersionChecker.exe"), ["PARAM"], error=True)
    else:
        run(vc.path, [], error=True)
    time.sleep(1)
    assert "GET" not in read(vc.key_log)
    assert not os.path.exists(vc.exe("ESManager.args"))


@pytest.mark.parametrize("failure", ["key server not running", "V005 published zip is not a zip"])
def test_failure_shows_error_and_starts_nothing(vc, failure):
    installed = read(vc.exe("ESManager.exe"), "rb")
    if failure.startswith("V005"):
        os.makedirs(os.path.join(vc.ftp, "ESManager"))
        with open(os.path.join(vc.ftp, "ESManager", "ESManager10002.zip"), "w") as f:
            f.write("not a zip")
    else:
        start.publish(vc.ftp, "10002")
        vc.servers[0].kill()
        vc.servers[0].wait()
    run(vc.path, ["PARAM"], error=True)
    time.sleep(1)
    assert not os.path.exists(vc.exe("ESManager.args"))
    assert read(vc.exe("ESManager.exe"), "rb") == installed
