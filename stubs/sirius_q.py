#!/usr/bin/python3
# Stand-in for the OTP server "Sirius_Q" that NordaLor (003) talks to: TCP (default 2223), one JSON object
# per line, PascalCase fields. Heartbeat, Generate (new 10-digit OTP; Otp, PublicKey and Hash each sent as
# base64(IV || AES-128-CBC/PKCS7) under SHA-256(10-digit key)[:16]; PublicKey = Hash = the 1024-bit binary
# hash of that OTP, i.e. SHA-512 twice as '0'/'1' text), Verify (latest OTP of the user, within 60 s, with
# its hash), StartSPAKE2 / VerifySPAKE2 (session issued here, shared key checked as NordaLor's Spake2Helper).
# A Generate is sent to every connection of the same UserId (so a phone stand-in gets the OTP it delivers).
# Usage: sirius_q.py [--host 127.0.0.1] [--port 2223] [--key 0000000000]
import argparse, base64, hashlib, json, os, secrets, socketserver, threading, time
from cryptography.hazmat.primitives import padding
from cryptography.hazmat.primitives.ciphers import Cipher, algorithms, modes

OTP_LIFETIME = 60
SPAKE2_CONTEXT = "NordaLor-SPAKE2-v1"
lock = threading.Lock()
latest_otp = {}      # UserId -> (otp, issued_at)
connections = {}     # UserId -> set of handlers
spake2_sessions = {} # SessionId -> UserId


def hash1024(text):
    digest = hashlib.sha512(text.encode()).digest() * 2
    return "".join(format(b, "08b") for b in digest)


def encrypt(text, key):
    iv = os.urandom(16)
    padder = padding.PKCS7(128).padder()
    data = padder.update(text.encode()) + padder.finalize()
    enc = Cipher(algorithms.AES(hashlib.sha256(key.encode()).digest()[:16]), modes.CBC(iv)).encryptor()
    return base64.b64encode(iv + enc.update(data) + enc.finalize()).decode()


def b64sha256(text):
    return base64.b64encode(hashlib.sha256(text.encode()).digest()).decode()


class Handler(socketserver.StreamRequestHandler):
    def send(self, obj):
        line = json.dumps(obj) + "\n"
        print(f"-> {self.client_address[1]} {line.strip()}", flush=True)
        with self.server.send_lock:
            self.wfile.write(line.encode())

    def handle(self):
        user = None
        try:
            for raw in self.rfile:
                try:
                    req = json.loads(raw)
                except ValueError:
                    self.send({"Status": "Error", "Message": "Invalid JSON"})
                    continue
                print(f"<- {self.client_address[1]} {raw.decode().strip()}", flush=True)
                user = req.get("UserId") or "default"
                with lock:
                    connections.setdefault(user, set()).add(self)
                self.dispatch(req.get("Command"), user, req)
        except (ConnectionError, OSError):
            pass
        finally:
            with lock:
                for handlers in connections.values():
                    handlers.discard(self)

    def dispatch(self, command, user, req):
        key = self.server.key
        if command == "Heartbeat":
            self.send({"Status": "Alive", "Command": "Heartbeat", "Message": "Alive"})
        elif command == "Generate":
            otp = f"{secrets.randbelow(10**10):010d}"
            with lock:
                latest_otp[user] = (otp, time.time())
                targets = list(connections.get(user, ()))
            digest = hash1024(otp)
            for handler in targets:
                handler.send({"Status": "Success", "Command": "Generate", "ClientType": "DravonixApp",
                              "Otp": encrypt(otp, key), "PublicKey": encrypt(digest, key), "Hash": encrypt(digest, key)})
        elif command == "Verify":
            with lock:
                otp, issued = latest_otp.get(user, (None, 0))
            if otp is None or req.get("Otp") != otp:
                result = ("Failed", "OTP is not the latest issued OTP")
            elif time.time() - issued > OTP_LIFETIME:
                result = ("Failed", "OTP expired")
            elif req.get("Hash") != hash1024(otp):
                result = ("Failed", "Hash mismatch")
            else:
                result = ("Success", "OTP verified")
            self.send({"Status": result[0], "Command": "Verify", "Message": result[1]})
        elif command == "StartSPAKE2":
            session_id = secrets.token_hex(8)
            with lock:
                spake2_sessions[session_id] = user
                targets = list(connections.get(user, ()))
            for handler in targets:
                handler.send({"Status": "Success", "Command": "StartSPAKE2", "SessionId": session_id,
                              "PublicKey": encrypt(b64sha256(session_id + SPAKE2_CONTEXT), key)})
        elif command == "VerifySPAKE2":
            sid = req.get("SessionId") or ""
            with lock:
                known = spake2_sessions.get(sid) == user
            mine, peer = req.get("PublicValue") or "", req.get("PeerPublicValue") or ""
            ok = known and mine == b64sha256(sid + SPAKE2_CONTEXT) and \
                req.get("SharedKey") == b64sha256(mine + peer + sid + SPAKE2_CONTEXT)
            if ok:
                with lock:
                    spake2_sessions.pop(sid, None)
            self.send({"Status": "Success" if ok else "Failed", "Command": "VerifySPAKE2",
                       "Message": "SPAKE2 verified" if ok else "SPAKE2 verification failed"})
        else:
            self.send({"Status": "Error", "Command": command, "Message": "Unknown command"})


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=2223)
    ap.add_argument("--key", default="0000000000")
    args = ap.parse_args()
    server = Server((args.host, args.port), Handler)
    server.key = args.key
    server.send_lock = threading.Lock()
    print(f"Sirius_Q stand-in listening on {args.host}:{args.port}", flush=True)
    server.serve_forever()
