#!/usr/bin/env bash
# The test command: builds the pty modem-line library, then runs the tests under Xvfb with it
# preloaded (the tests start the device stand-in themselves, with stubs/device/start.sh).
set -eu
cd "$(dirname "$0")/.."
gcc -shared -fPIC -O2 -o stubs/device/libptyioctl.so stubs/device/ptyioctl.c -ldl
LD_PRELOAD=$PWD/stubs/device/libptyioctl.so xvfb-run -a -s "-screen 0 1280x1024x24" \
    dotnet test tests/MELRELIX.Tests "$@"
