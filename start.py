#!/usr/bin/python3
"""Starts VersionChecker as its launcher does on Windows, against the stand-ins in stubs/.
Usage: ./start.py [PARAM]   Builds, starts the stand-in servers unless they run, publishes
ESManager10001 when the FTP stand-in holds no version, lays out run/ and launches VersionChecker."""
import glob
import os
import shutil
import socket
import subprocess
import sys
import time
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
STUBS = os.path.join(HERE, "stubs")
BUILD = os.path.join(HERE, "src", "bin", "Debug", "net48")
# as src/App.config names them: the key that its FTP values are encrypted under, the ports, user and password
KEY = "StandInKey-2026"
KEY_SERVER = [os.path.join(STUBS, "key_server.py"), "18080", KEY]
FTP_SERVER = [os.path.join(STUBS, "ftp_server.py"), "2121", "esmanager", "standin-pw"]


def listening(port):
    with socket.socket() as s:
        return s.connect_ex(("127.0.0.1", port)) == 0


def serve(server, log):
    """Starts a stand-in server, logging to the file log, and waits until it listens."""
    with open(log, "a") as out:
        process = subprocess.Popen([sys.executable] + server, stdout=out, stderr=out, start_new_session=True)
    while not listening(int(server[1])):
        time.sleep(0.1)
    return process


def build_esmanager(exe):
    subprocess.run(["mcs", "-out:" + exe, os.path.join(STUBS, "ESManager.cs")], check=True, stdout=subprocess.DEVNULL)


def publish(ftp, version):
    """Puts ESManager<version>.zip, holding the ESManager stand-in, in place of the version the FTP folder holds."""
    folder = os.path.join(ftp, "ESManager")
    os.makedirs(folder, exist_ok=True)
    for old in glob.glob(os.path.join(folder, "*.zip")):
        os.remove(old)
    name = "ESManager%s" % version
    exe, published = os.path.join(folder, name + ".exe"), os.path.join(folder, name + ".zip")
    build_esmanager(exe)
    with zipfile.ZipFile(published, "w") as zip:
        zip.write(exe, name + ".exe")
    os.remove(exe)
    return published


def install(root):
    """Lays out <root>/Manager/ESManager/ as on Windows; returns the path with backslashes that the launcher starts."""
    folder = os.path.join(root, "Manager", "ESManager")
    shutil.copytree(BUILD, folder, dirs_exist_ok=True)
    config = os.path.join(folder, "VersionChecker.exe.config")
    with open(config) as f:
        text = f.read()
    with open(config, "w") as f:
        f.write(text.replace("<appSettings>", '<appSettings>\n    <add key="strPath_Common" value="%s/" />' % root))
    link = os.path.join(root, "C:\\Landero\\Manager\\ESManager")
    if not os.path.islink(link):
        os.symlink(os.path.join("Manager", "ESManager"), link)
    return os.path.join(link, "VersionChecker.exe")


def launch(path, args):
    return subprocess.Popen(["mono", path] + args, cwd=os.path.dirname(os.path.realpath(path)))


if __name__ == "__main__":
    run = os.path.join(HERE, "run")
    ftp = os.path.join(run, "ftp")
    subprocess.run(["dotnet", "build", os.path.join(HERE, "src"), "-nologo", "-v", "q"], check=True)
    os.makedirs(ftp, exist_ok=True)
    for server, log in ((KEY_SERVER, "key_server.log"), (FTP_SERVER + [ftp], "ftp_server.log")):
        if not listening(int(server[1])):
            serve(server, os.path.join(run, log))
    if not glob.glob(os.path.join(ftp, "ESManager", "*.zip")):
        publish(ftp, "10001")
    launch(install(run), sys.argv[1:]).wait()
