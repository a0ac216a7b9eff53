#!/usr/bin/env bash
# Builds DigiSync and the stand-ins of stubs/, puts digiwtcp.exe beside the program, starts the
# shop's server stand-in (http://127.0.0.1:8085) and two scales (127.0.0.11, 127.0.0.12), then the
# program: under Xvfb, with openbox where it is installed, when there is no display. The
# stand-ins stop when the program is closed.
set -e
cd "$(dirname "$0")"
dotnet build DigiSync.sln -nologo -v q
app=src/bin/Debug/net48
cp stubs/digiwtcp/bin/Debug/net48/digiwtcp.exe "$app/"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
mono stubs/ShopServer/bin/Debug/net48/ShopServer.exe stubs/ShopServer/shop.json &
mono stubs/ScaleStub/bin/Debug/net48/ScaleStub.exe 127.0.0.11 127.0.0.12 &
export PATH="$PWD/stubs:$PATH"
if [ -n "$DISPLAY" ]; then mono "$app/DigiSync.exe"
else xvfb-run -a -s "-screen 0 1280x900x24" sh -c '{ openbox || true; } 2>/dev/null & exec mono "$0"' "$app/DigiSync.exe"; fi
