#!/usr/bin/env bash
# Builds everything and runs all tests against the stand-ins in stubs/ (started here, stopped at the end).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/IxteBex.Tests
rm -f stubs/.run/env
python3 stubs/server.py 2>"${TMPDIR:-/tmp}/ixtebex-stubs.log" &
STUB=$!
trap 'kill $STUB 2>/dev/null || true' EXIT
for _ in $(seq 120); do [ -f stubs/.run/env ] && break; sleep 0.5; done
[ -f stubs/.run/env ] || { echo "stand-in server did not start"; exit 1; }
# The stand-ins' environment (proxy, CA file, site address, Java 21) is for the test run only.
( set -a; . stubs/.run/env; set +a; dotnet test --no-build tests/IxteBex.Tests )
