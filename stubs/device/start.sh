#!/usr/bin/env bash
# Starts the device stand-in on a virtual serial link, in the foreground, and stops it cleanly.
# socat makes a pty pair: the program's end is linked at PORT (and at PORT in capitals, the name
# ConnectForm opens); the stand-in holds the other end. Type "baud N" to announce a baud-rate
# change; Ctrl-C or the end of input stops the stand-in and the link.
# Usage: bash stubs/device/start.sh [PORT] [PROFILE]    (defaults: /dev/ttyUSB9, profile.json here)
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-/dev/ttyUSB9}
profile=${2:-$here/profile.json}
upper=$(echo "$port" | tr '[:lower:]' '[:upper:]')
standin=$here/bin/Debug/net48/DeviceStandIn.exe

[ "$here/libptyioctl.so" -nt "$here/ptyioctl.c" ] || gcc -shared -fPIC -O2 -o "$here/libptyioctl.so" "$here/ptyioctl.c" -ldl
[ "$standin" -nt "$here/DeviceStandIn.cs" ] || dotnet build "$here/DeviceStandIn.csproj" -nologo -v q >&2

end=$(mktemp -u /tmp/melrelix-device.XXXXXX)
socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$end" &
link=$!
trap 'rm -f "$upper"; kill $link 2>/dev/null; wait $link 2>/dev/null || true' EXIT
trap 'exit 130' INT TERM
for _ in $(seq 100); do
    [ -e "$port" ] && [ -e "$end" ] && break
    sleep 0.1
done
mkdir -p "$(dirname "$upper")"
ln -sfn "$port" "$upper"
mono "$standin" "$profile" "$end"
