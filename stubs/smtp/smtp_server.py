#!/usr/bin/python3
"""Stand-in for the sample mailbox's SMTP server, which can't be reached here.

Listens on 127.0.0.1, lets only the one account given log in (AUTH LOGIN or PLAIN, no TLS) and
saves each message it accepts as an .eml file in the folder given.
Run with Debian's python3 and python3-aiosmtpd:
    /usr/bin/python3 stubs/smtp/smtp_server.py PORT USER PASSWORD FOLDER
"""
import os
import sys
import threading
import uuid

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

port, user, password, folder = sys.argv[1:5]


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = (mechanism in ("LOGIN", "PLAIN") and auth_data.login.decode() == user
          and auth_data.password.decode() == password)
    return AuthResult(success=ok, handled=False)


class SaveHandler:
    async def handle_DATA(self, server, session, envelope):
        with open(os.path.join(folder, uuid.uuid4().hex + ".eml"), "wb") as f:
            f.write(envelope.original_content)
        return "250 OK"


controller = Controller(SaveHandler(), hostname="127.0.0.1", port=int(port), authenticator=authenticate,
                        auth_required=True, auth_require_tls=False)
controller.start()
print("listening on 127.0.0.1:" + port, flush=True)
threading.Event().wait()
