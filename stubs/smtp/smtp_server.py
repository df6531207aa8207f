#!/usr/bin/python3
"""Stand-in for the sample mailbox's SMTP server, which can't be reached here.

Listens on 127.0.0.1, lets only the one account given log in (AUTH LOGIN or PLAIN, after STARTTLS
with a certificate made for the run, whose path it prints) and saves each message it accepts as an
.eml file in the folder given.
Run with Debian's python3 and python3-aiosmtpd:
    /usr/bin/python3 stubs/smtp/smtp_server.py PORT USER PASSWORD FOLDER
"""
import os
import ssl
import subprocess
import sys
import tempfile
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


cert = os.path.join(tempfile.mkdtemp(), "cert.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-keyout", cert + ".key",
                "-out", cert, "-subj", "/CN=127.0.0.1/O=" + uuid.uuid4().hex], check=True, capture_output=True)
tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.load_cert_chain(cert, cert + ".key")
tls.set_ciphers("DEFAULT:@SECLEVEL=0")  # Mono's TLS client signs with SHA-1
controller = Controller(SaveHandler(), hostname="127.0.0.1", port=int(port), authenticator=authenticate,
                        auth_required=True, tls_context=tls)
controller.start()
print("listening on 127.0.0.1:" + port + ", certificate " + cert, flush=True)
threading.Event().wait()
