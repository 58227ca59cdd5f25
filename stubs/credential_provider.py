#!/usr/bin/env python3
"""Stand-in for the Windows credential provider (the NordaLor 2FA logon tile): sends
{"Command":"RequestOTP","Username":..,"Domain":..} to NordaLor's pipe NordaLorCredentialProviderPipe
(/tmp/CoreFxPipe_NordaLorCredentialProviderPipe off Windows) and prints NordaLor's reply line.
Usage: credential_provider.py USERNAME [DOMAIN]"""
import json, socket, sys

s = socket.socket(socket.AF_UNIX)
s.connect("/tmp/CoreFxPipe_NordaLorCredentialProviderPipe")
request = {"Command": "RequestOTP", "Username": sys.argv[1], "Domain": sys.argv[2] if len(sys.argv) > 2 else "."}
s.sendall((json.dumps(request) + "\n").encode())
print(s.makefile(encoding="utf-8").readline().strip())
