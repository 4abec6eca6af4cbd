#!/usr/bin/env python3
"""Stand-in for Windows PowerShell, which UpdateInstaller.Start runs and Mono lacks; the build puts it
where Start looks. It saves the -EncodedCommand script (Base64 of UTF-16LE) as ixrivia-update-script.ps1
in the temp folder, stays a few seconds as the real script waits for the program, and runs none of it."""
import base64, os, sys, tempfile, time

arguments = sys.argv[1:]
script = base64.b64decode(arguments[arguments.index("-EncodedCommand") + 1]).decode("utf-16-le")
with open(os.path.join(tempfile.gettempdir(), "ixrivia-update-script.ps1"), "w", encoding="utf-8") as file:
    file.write(script)
time.sleep(3)
