# FTP server for the tests: pyftpdlib (Debian's python3-pyftpdlib) on 127.0.0.1:21 over one
# folder, read-only for anonymous (the mod sync server) and for one user (the client-update server).
# Usage: python3 ftp_server.py <root> <user> <password>
import logging
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

root, user, password = sys.argv[1:4]
logging.basicConfig(level=logging.WARNING)
authorizer = DummyAuthorizer()
authorizer.add_anonymous(root)
authorizer.add_user(user, password, root, perm="elr")
FTPHandler.authorizer = authorizer
FTPHandler.auth_failed_timeout = 0
server = FTPServer(("127.0.0.1", 21), FTPHandler)
server.max_cons_per_ip = 0
server.serve_forever()
