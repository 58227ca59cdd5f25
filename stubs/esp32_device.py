#!/usr/bin/env python3
"""Stand-in for the ESP32 key device on a USB serial port (what DravonixVhd.Client's Esp32SerialSession talks to).

Opens a pty, links it under a serial port name Mono's SerialPort.GetPortNames() lists (e.g. /dev/ttyUSB0) and answers
each 0x01 + 32-byte challenge with HMAC-SHA256(master key in NVS, challenge). SIGTERM/SIGINT/SIGHUP removes the link:
the unplug. A pty has no DTR/RTS lines, so the client must run with LD_PRELOAD=<shim>: stubs/pty_modem_lines.c, built
here with gcc. Prints "READY <port> <shim.so>" once plugged in.

usage: esp32_device.py /dev/ttyUSB0 <64-hex master key>
"""
import hashlib, hmac, os, select, signal, subprocess, sys, tempfile, tty


def build_shim():
    src = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'pty_modem_lines.c')
    so = os.path.join(tempfile.gettempdir(), 'dravonix_pty_modem_lines.so')
    if not os.path.exists(so) or os.path.getmtime(so) < os.path.getmtime(src):
        tmp = '%s.%d' % (so, os.getpid())
        subprocess.check_call(['gcc', '-shared', '-fPIC', '-O2', '-o', tmp, src, '-ldl'])
        os.replace(tmp, so)
    return so


def main():
    port, key = sys.argv[1], bytes.fromhex(sys.argv[2])
    shim = build_shim()
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(port):
        sys.exit('%s already exists' % port)
    os.symlink(os.ttyname(slave), port)

    def unplug(*_):
        os.remove(port)
        sys.exit(0)

    for sig in (signal.SIGTERM, signal.SIGINT, signal.SIGHUP):
        signal.signal(sig, unplug)
    print('READY', port, shim, flush=True)

    buf = b''
    while True:
        select.select([master], [], [])
        buf += os.read(master, 4096)
        while buf and (buf[0] != 0x01 or len(buf) >= 33):
            if buf[0] != 0x01:
                buf = buf[1:]
                continue
            os.write(master, hmac.new(key, buf[1:33], hashlib.sha256).digest())
            buf = buf[33:]


if __name__ == '__main__':
    main()
