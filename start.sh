#!/usr/bin/env bash
# Starts the launcher against the stand-ins in stubs/, with its own launcher folder in stubs/.run/home
# whose settings point the site address at the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src
rm -f stubs/.run/env
python3 stubs/server.py 2>"${TMPDIR:-/tmp}/ixtebex-stubs.log" &
STUB=$!
trap 'kill $STUB 2>/dev/null || true' EXIT
for _ in $(seq 120); do [ -f stubs/.run/env ] && break; sleep 0.5; done
set -a; . stubs/.run/env; set +a
export XDG_CONFIG_HOME="$PWD/stubs/.run/home"
mkdir -p "$XDG_CONFIG_HOME/IxteBex"
SETTINGS="$XDG_CONFIG_HOME/IxteBex/settings.json"
# The stand-in's port changes between runs, so the site address is set anew each time.
python3 - "$SETTINGS" "$IXTEBEX_SITE_URL" <<'EOF'
import json, os, sys
path, url = sys.argv[1:]
s = json.load(open(path)) if os.path.exists(path) else {"AllowCustomInstances": True}
s["LinksBaseUrl"] = url
json.dump(s, open(path, "w"), indent=2)
EOF
dotnet run --no-build --project src
