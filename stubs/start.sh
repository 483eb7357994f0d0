#!/usr/bin/env bash
# Starts MsnClient against the MSN service stand-in (stubs/MsnServer): trusts the stand-in's
# Passport certificate, builds what is not built, starts the stand-in unless it already runs,
# then opens a client from its output folder. Run it again for a second client.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
cert-sync --user "$top/stubs/MsnServer/passport.pem" >/dev/null
if [ ! -f "$top/src/bin/Debug/net48/MsnClient.exe" ] || [ ! -f "$top/stubs/MsnServer/bin/Debug/net48/MsnServer.exe" ]; then
  dotnet build "$top/MsnClient.slnx" >/dev/null
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/1863) 2>/dev/null; then
  mono "$top/stubs/MsnServer/bin/Debug/net48/MsnServer.exe" > "${TMPDIR:-/tmp}/MsnServer.log" 2>&1 &
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/1863) 2>/dev/null && break; sleep 0.2; done
  echo "MSN service stand-in started (log: ${TMPDIR:-/tmp}/MsnServer.log)"
fi
cd "$top/src/bin/Debug/net48"
exec mono MsnClient.exe
