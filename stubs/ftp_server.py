"""Stand-in for the FTP server that holds the ESManager versions, on pyftpdlib.
Serves FOLDER read-only to USER and PASSWORD on 127.0.0.1:PORT. LIST answers in the
MS-DOS (IIS) form that Form1.GetDirectoryInformation reads; commands are logged to stderr.
Usage: python3 ftp_server.py PORT USER PASSWORD FOLDER"""
import os
import sys
import time
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.filesystems import AbstractedFS
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class DosListingFS(AbstractedFS):
    def format_list(self, basedir, listing, ignore_err=True):
        for name in listing:
            path = os.path.join(basedir, name)
            stamp = time.strftime("%m-%d-%y  %I:%M%p", time.localtime(os.stat(path).st_mtime))
            kind = "       <DIR>          " if os.path.isdir(path) else " %20d " % os.path.getsize(path)
            yield (stamp + kind + name + "\r\n").encode("utf8")


port, user, password, folder = sys.argv[1:5]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, folder, perm="elr")
FTPHandler.authorizer = authorizer
FTPHandler.abstracted_fs = DosListingFS
FTPServer(("127.0.0.1", int(port)), FTPHandler).serve_forever()
