#!/usr/bin/env python3
"""Stand-in for Windows PowerShell, which UpdateInstaller.Start runs and which Mono cannot have. The build
puts it where Start looks under Mono (WindowsPowerShell/v1.0/powershell.exe beside the exe, the working
directory of a run). It takes the same arguments, decodes -EncodedCommand (Base64 of UTF-16LE), saves the
script as ixrivia-update-script.ps1 in the temp folder, stays alive a few seconds as the real script does
while it waits for the program to exit, and exits. It runs none of the script."""
import base64, os, sys, tempfile, time

arguments = sys.argv[1:]
script = base64.b64decode(arguments[arguments.index("-EncodedCommand") + 1]).decode("utf-16-le")
with open(os.path.join(tempfile.gettempdir(), "ixrivia-update-script.ps1"), "w", encoding="utf-8") as file:
    file.write(script)
time.sleep(3)
