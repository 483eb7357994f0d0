#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, on an Xvfb display.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
cert-sync --user "$top/stubs/MsnServer/passport.pem" >/dev/null
cd "$top"
xvfb-run -a dotnet test MsnClient.slnx
