# SMTP server for the send tests: Debian's aiosmtpd on 127.0.0.1, AUTH without TLS, keeping what
# it receives as <n>.json in the output folder. Two listeners: the first takes CRAM-MD5 and
# PLAIN, the second advertises CRAM-MD5 but refuses it (PLAIN still works).
# Usage: smtpd.py PORT PORT_REFUSING_CRAM OUTDIR LOGIN PASSWORD
import asyncio, base64, hmac, json, os, sys, time
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

port, bad_port, outdir, login, password = int(sys.argv[1]), int(sys.argv[2]), sys.argv[3], sys.argv[4], sys.argv[5]


class Handler:
    def __init__(self, cram_works):
        self.cram_works = cram_works

    async def auth_CRAM__MD5(self, server, args):
        challenge = ("<%d.%d@localhost>" % (os.getpid(), time.time_ns())).encode()
        answer = await server.challenge_auth(challenge)
        if not isinstance(answer, bytes):
            return AuthResult(success=False, handled=True)
        user, _, digest = answer.decode().rpartition(" ")
        expected = hmac.new(password.encode(), challenge, "md5").hexdigest()
        ok = self.cram_works and user == login and hmac.compare_digest(digest, expected)
        return AuthResult(success=ok, handled=False, auth_data=LoginPassword(b"CRAM-MD5:" + user.encode(), b""))

    async def handle_DATA(self, server, session, envelope):
        n = len(os.listdir(outdir)) + 1
        with open(os.path.join(outdir, "%d.json" % n), "w") as f:
            json.dump({"from": envelope.mail_from, "to": envelope.rcpt_tos, "login": session.login_data.decode(),
                       "data": base64.b64encode(envelope.content).decode()}, f)
        return "250 OK"


def authenticate(server, session, envelope, mechanism, data):
    ok = isinstance(data, LoginPassword) and data.login.decode() == login and data.password.decode() == password
    return AuthResult(success=ok, handled=False, auth_data=LoginPassword(b"PLAIN:" + data.login, b""))


servers = [Controller(Handler(works), hostname="127.0.0.1", port=p, auth_require_tls=False, auth_required=True,
                      authenticator=authenticate) for works, p in ((True, port), (False, bad_port))]
for s in servers:
    s.start()
print("ready", flush=True)
sys.stdin.read()
for s in servers:
    s.stop()
