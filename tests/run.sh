#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, on an Xvfb display.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
cert-sync --user "$top/stubs/MsnServer/passport.pem" >/dev/null
cd "$top"
# The SOCKS 5 user of tests/danted.conf, and an end to the servers the tests start.
id msnproxy >/dev/null 2>&1 || useradd -M -s /usr/sbin/nologin msnproxy
echo msnproxy:socks-secret | chpasswd
trap 'pkill -f "$top/tests/bin" || true' EXIT
xvfb-run -a dotnet test MsnClient.slnx
