#!/usr/bin/env bash
# Starts the Graph stand-in with the sample data on 127.0.0.1:5080, runs the start with the given
# command against it, then stops the stand-in. Usage: example/run.sh calendars | dayview DATE | fetch FROM TO
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
export GRAPH_BASE_ADDRESS=http://127.0.0.1:5080/v1.0 GRAPH_ACCESS_TOKEN=sample-token
for project in stubs/GraphStandIn example; do
    out="$(dotnet build "$root/$project" -nologo -v q 2>&1)" || { echo "$out"; exit 1; }
done
dotnet "$root/stubs/GraphStandIn/bin/Debug/net10.0/GraphStandIn.dll" \
    "$root/stubs/GraphStandIn/sample-data.json" "$GRAPH_ACCESS_TOKEN" 5080 &
trap 'kill $!' EXIT
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null && break; sleep 0.1; done
dotnet "$root/example/bin/Debug/net10.0-windows/Example.dll" "$@"
