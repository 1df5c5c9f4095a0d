#!/usr/bin/env bash
# Starts the signing server stand-in in the background, then the example host (Outlook's part) with
# the add-in, under Xvfb when there is no display. The server stops when the window closes.
# Arguments go to the example: --plain for a plain-text mail, then the files to attach.
set -e
dir="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$dir/example" -nologo -v q
dotnet build "$dir/stubs/SigningServer" -nologo -v q
mono "$dir/stubs/SigningServer/bin/Debug/net48/SigningServer.exe" &
trap "kill $!" EXIT
run=""
[ -n "$DISPLAY" ] || run="xvfb-run -a"
$run mono "$dir/example/bin/Debug/net48/Example.exe" "$@"
