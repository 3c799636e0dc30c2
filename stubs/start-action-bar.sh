#!/usr/bin/env bash
# Starts the action bar under Mono with the stand-ins of stubs/: the recording service stand-in
# on 127.0.0.1:8787 and the microphone stand-in mapped to NAudio. Uses $DISPLAY when it is set,
# else a new Xvfb display. Arguments go to Garnolor.exe.
set -e
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/microphone/libwinmm-standin.so stubs/microphone/winmm.c
dotnet build Garnolor.sln -v q -nologo
cp stubs/microphone/NAudio.dll.config src/bin/Debug/net48/
export GARNOLOR_URL=http://127.0.0.1:8787 GARNOLOR_DEVICE_TOKEN="${GARNOLOR_DEVICE_TOKEN:-standin-device-token}"
export LD_LIBRARY_PATH="$PWD/stubs/microphone${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
mono stubs/RecordingService/bin/Debug/net48/RecordingService.exe http://127.0.0.1:8787/ "$GARNOLOR_DEVICE_TOKEN" &
trap 'kill $!' EXIT
if [ -n "$DISPLAY" ]; then mono src/bin/Debug/net48/Garnolor.exe "$@"; else xvfb-run -a mono src/bin/Debug/net48/Garnolor.exe "$@"; fi
