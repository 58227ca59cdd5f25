#!/usr/bin/env python3
"""Stand-in for the phone "Cassiopeia" in NFC HCE mode: a vpcd client (vsmartcard) that is the card on the
virtual reader while it runs. It answers the reader's UID command (FF CA), SELECT of AID D2760000850101 and
READ BINARY with the payload given on the command line.

  python3 phone_card.py PAYLOAD [--uid HEX] [--seconds N] [--port 35963]

vpcd protocol: each message is a 2-byte big-endian length and its bytes; a 1-byte message is a control
(0 power off, 1 power on, 2 reset, 4 get ATR), anything longer is a command APDU to answer.
"""
import argparse, os, socket, struct, sys, threading

AID = bytes.fromhex("D2760000850101")
ATR = bytes.fromhex("3B8080010101")  # contactless card, T=1, no historical bytes


def answer(apdu, payload, uid, state):
    if len(apdu) < 4:
        return b"\x67\x00"
    cla, ins, p1, p2 = apdu[:4]
    body = apdu[4:]
    if cla == 0xFF and ins == 0xCA:  # reader command: card UID
        return uid + b"\x90\x00"
    if cla != 0x00:
        return b"\x6E\x00"
    if ins == 0xA4 and p1 == 0x04:  # SELECT by AID: Lc, data, optional Le
        lc = body[0] if body else 0
        if len(body) not in (1 + lc, 2 + lc):
            return b"\x67\x00"
        state["selected"] = body[1:1 + lc] == AID
        return b"\x90\x00" if state["selected"] else b"\x6A\x82"
    if ins == 0xB0:  # READ BINARY: offset P1P2, Le
        if not state["selected"]:
            return b"\x69\x86"
        offset = (p1 << 8) | p2
        le = body[0] if len(body) == 1 else 0
        return payload[offset:offset + (le or 256)] + b"\x90\x00"
    return b"\x6D\x00"


def recv_exact(sock, n):
    data = b""
    while len(data) < n:
        chunk = sock.recv(n - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("payload", help="text the phone's HCE service returns on READ BINARY")
    ap.add_argument("--uid", default=None, help="card UID in hex (default: random 08xxxxxx)")
    ap.add_argument("--seconds", type=float, default=0, help="stay on the reader this long, then leave (0: until killed)")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=0x8C7B)
    args = ap.parse_args()
    payload = args.payload.encode("utf-8")
    uid = bytes.fromhex(args.uid) if args.uid else b"\x08" + os.urandom(3)
    state = {"selected": False}

    sock = socket.create_connection((args.host, args.port))
    if args.seconds:
        threading.Timer(args.seconds, lambda: sock.shutdown(socket.SHUT_RDWR)).start()
    print(f"card on reader, UID {uid.hex().upper()}", flush=True)
    try:
        while True:
            (length,) = struct.unpack(">H", recv_exact(sock, 2))
            msg = recv_exact(sock, length)
            if length == 1:
                if msg[0] == 4:
                    sock.sendall(struct.pack(">H", len(ATR)) + ATR)
                elif msg[0] in (0, 2):
                    state["selected"] = False
                continue
            resp = answer(msg, payload, uid, state)
            print(f"> {msg.hex().upper()}  < {resp.hex().upper()}", flush=True)
            sock.sendall(struct.pack(">H", len(resp)) + resp)
    except (EOFError, OSError):
        pass
    print("card left the reader", flush=True)


if __name__ == "__main__":
    sys.exit(main())
