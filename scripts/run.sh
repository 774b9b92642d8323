#!/usr/bin/env bash
# scripts/run.sh test         builds everything and runs all tests
# scripts/run.sh start [ARGS] builds if needed and starts WaSender.exe with ARGS
# Both start Xvfb when DISPLAY is unset and the local web replacement (stubs/SearchSite), point the
# WebView2 stand-in at it, and stop what they started when they end.
set -euo pipefail
cd "$(dirname "$0")/.."
mode="${1:-start}"; shift || true
exe=src/WASender/bin/Debug/net48/WaSender.exe
site=stubs/SearchSite/bin/Debug/net10.0/SearchSite.dll
if [ "$mode" = test ] || [ ! -f "$exe" ] || [ ! -f "$site" ]; then dotnet build WASender.sln -v q -nologo; fi

pids=()
trap 'for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done' EXIT
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :97 -screen 0 1400x1000x24 >/dev/null 2>&1 & pids+=($!)
    export DISPLAY=:97
fi
port="${SEARCHSITE_PORT:-8443}"
dotnet "$site" --port "$port" >/tmp/searchsite.log 2>&1 & pids+=($!)
for _ in $(seq 1 60); do curl -ks -o /dev/null "https://localhost:$port/" -H "Host: www.google.com" && break; sleep 0.5; done
export WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS="--host-resolver-rules=\"MAP * 127.0.0.1:$port, EXCLUDE localhost\" --ignore-certificate-errors"

if [ "$mode" = test ]; then
    runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
    mono "$runner" tests/WASender.Tests/bin/Debug/net48/WASender.Tests.dll -parallel none
else
    mono "$exe" "$@"
fi
