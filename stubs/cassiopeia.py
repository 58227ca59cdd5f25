#!/usr/bin/env python3
"""Stand-in for the phone app "Cassiopeia" (Wi-Fi Direct side).

phone:   TCP client to the PC's port 2224 (BravaTro or NordaLor). Sends `OTP:<10 digits>` and/or a SPAKE2
         JSON message, answers the first MVP challenge line with HMAC-SHA256(key, challenge) and prints
         every line it receives.
keyrecv: MVP key receiver on TCP 2226: `{"t":"mvp_key_v1","pin":..,"k":base64}` -> `OK` when the PIN matches
         the one it was started with (the key is then stored in --out), else the reason.
"""
import argparse, base64, hashlib, hmac, json, os, select, socket, sys, time


def phone(a):
    s = socket.create_connection((a.host, a.port), timeout=10)
    print(f"connected to {a.host}:{a.port}", flush=True)
    if a.otp:
        s.sendall(f"OTP:{a.otp}\n".encode())
        print(f"sent OTP:{a.otp}", flush=True)
    if a.spake2:
        msg = {"Type": a.spake2, "PublicValue": a.public_value or base64.b64encode(os.urandom(32)).decode(),
               "SessionId": a.session_id}
        s.sendall((json.dumps(msg) + "\n").encode())
        print("sent " + json.dumps(msg), flush=True)
    answered, buf, deadline = not a.key, b"", time.time() + a.wait
    while time.time() < deadline:
        if not select.select([s], [], [], 0.2)[0]:
            continue
        data = s.recv(4096)
        if not data:
            print("connection closed by PC", flush=True)
            break
        buf += data
        while b"\n" in buf:
            line, buf = buf.split(b"\n", 1)
            print("received " + line.decode(errors="replace"), flush=True)
            try:
                msg = json.loads(line)
            except ValueError:
                continue
            if not answered and isinstance(msg, dict) and msg.get("type") == "challenge":
                answered = True
                time.sleep(a.delay)
                with open(a.key, "rb") as f:
                    key = f.read()
                mac = hmac.new(key, base64.b64decode(msg["nonce"]), hashlib.sha256).digest()
                resp = {"type": "response", "did": a.did, "nonce": msg["nonce"], "hmac": base64.b64encode(mac).decode()}
                s.sendall((json.dumps(resp) + "\n").encode())
                print("sent " + json.dumps(resp), flush=True)
                deadline = time.time() + a.linger
    s.close()


def keyrecv(a):
    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind((a.host, a.port))
    srv.listen()
    print(f"MVP key receiver on {a.host}:{a.port}, PIN {a.pin}", flush=True)
    while True:
        c, addr = srv.accept()
        with c:
            line = c.makefile("rb").readline().decode(errors="replace").strip()
            print(f"from {addr[0]}: {line}", flush=True)
            try:
                msg = json.loads(line)
                if msg.get("t") != "mvp_key_v1":
                    reply = "ERR unknown message"
                elif msg.get("pin") != a.pin:
                    reply = "ERR PIN mismatch"
                else:
                    key = base64.b64decode(msg["k"])
                    with open(a.out, "wb") as f:
                        f.write(key)
                    reply = "OK"
                    print(f"stored {len(key)}-byte key in {a.out}", flush=True)
            except (ValueError, KeyError, AttributeError) as e:
                reply = f"ERR {e}"
            c.sendall((reply + "\n").encode())
            print("replied " + reply, flush=True)
        if a.once:
            break


p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
sub = p.add_subparsers(dest="mode", required=True)
ph = sub.add_parser("phone", help="connect to the PC (port 2224) and send")
ph.add_argument("--host", default="127.0.0.1")
ph.add_argument("--port", type=int, default=2224)
ph.add_argument("--otp", help="10-digit OTP to send as OTP:<otp>")
ph.add_argument("--spake2", metavar="TYPE", help="send a SPAKE2 message of this Type (e.g. SPAKE2_INIT)")
ph.add_argument("--session-id", default="", help="SPAKE2 SessionId")
ph.add_argument("--public-value", help="SPAKE2 PublicValue (default: random base64)")
ph.add_argument("--key", help="MVP key file: answer the first challenge with it")
ph.add_argument("--did", default="cassiopeia-did", help="device id sent in the MVP response")
ph.add_argument("--delay", type=float, default=0, help="seconds to wait before answering the challenge")
ph.add_argument("--wait", type=float, default=5, help="seconds to wait for lines from the PC")
ph.add_argument("--linger", type=float, default=1, help="seconds to stay connected after answering")
kr = sub.add_parser("keyrecv", help="MVP key receiver (TCP 2226)")
kr.add_argument("--host", default="127.0.0.1")
kr.add_argument("--port", type=int, default=2226)
kr.add_argument("--pin", required=True, help="6-digit PIN shown on the phone")
kr.add_argument("--out", default="cassiopeia_mvp.key", help="where the received key is stored")
kr.add_argument("--once", action="store_true", help="exit after one request")
a = p.parse_args()
phone(a) if a.mode == "phone" else keyrecv(a)
