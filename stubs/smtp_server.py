"""Stand-in for a real mail server, for the example and the tests; it is not part of QRSender.

Built on Debian's python3-aiosmtpd. Listens on 127.0.0.1 only: 465 with implicit TLS, 587 with
STARTTLS required, 25 in plain text. The TLS ports take AUTH for the one LOGIN and PASSWORD given
and refuse any other. Every message it accepts is written, as received, into MAILDIR as one .eml.
Its certificate for localhost is made and trusted by setup.sh.

Run: /usr/bin/python3 stubs/smtp_server.py MAILDIR LOGIN PASSWORD
"""
import itertools
import os
import signal
import ssl
import sys
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

CERTIFICATE = "/usr/local/share/ca-certificates/qrcode-sender-localhost.crt"
KEY = "/etc/ssl/private/qrcode-sender-localhost.key"


class Handler:
    def __init__(self, maildir):
        self.maildir = maildir
        self.count = itertools.count(1)

    async def handle_DATA(self, server, session, envelope):
        name = os.path.join(self.maildir, "%d-%06d.eml" % (os.getpid(), next(self.count)))
        with open(name, "wb") as f:
            f.write(envelope.original_content)
        return "250 Message accepted"


def authenticator(login, password):
    def check(server, session, envelope, mechanism, auth_data):
        if isinstance(auth_data, LoginPassword) and \
                auth_data.login == login.encode() and auth_data.password == password.encode():
            return AuthResult(success=True)
        return AuthResult(success=False, handled=False)
    return check


def main(maildir, login, password):
    os.makedirs(maildir, exist_ok=True)
    context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    context.load_cert_chain(CERTIFICATE, KEY)
    # Mono's System.Net.Mail negotiates STARTTLS with old TLS versions and ciphers only.
    context.minimum_version = ssl.TLSVersion.TLSv1
    context.set_ciphers("DEFAULT:@SECLEVEL=0")
    handler = Handler(maildir)
    auth = authenticator(login, password)
    controllers = [
        # aiosmtpd does not see the implicit TLS of this listener, so AUTH must not wait for TLS.
        Controller(handler, hostname="127.0.0.1", port=465, ssl_context=context,
                   authenticator=auth, auth_required=True, auth_require_tls=False),
        Controller(handler, hostname="127.0.0.1", port=587, tls_context=context,
                   require_starttls=True, authenticator=auth, auth_required=True),
        Controller(handler, hostname="127.0.0.1", port=25),
    ]
    for controller in controllers:
        controller.start()
    print("listening on 127.0.0.1 ports 465, 587 and 25", flush=True)
    stop = threading.Event()
    signal.signal(signal.SIGTERM, lambda *_: stop.set())
    signal.signal(signal.SIGINT, lambda *_: stop.set())
    stop.wait()
    for controller in controllers:
        controller.stop()


if __name__ == "__main__":
    if len(sys.argv) != 4:
        sys.exit("usage: smtp_server.py MAILDIR LOGIN PASSWORD")
    main(*sys.argv[1:])
