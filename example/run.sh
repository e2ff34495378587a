#!/usr/bin/env bash
# The start: builds, starts the licence stand-in (stubs/LicenseServer) on 127.0.0.1, points the
# hub's settings at it and runs the example host, which reads its commands from standard input.
# The stand-in is stopped when the host ends. PORT (default 5080) picks the stand-in's port.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${PORT:-5080}"

dotnet build example/Example.csproj -c Release -v q -nologo
dotnet build stubs/LicenseServer/LicenseServer.csproj -c Release -v q -nologo

dotnet stubs/LicenseServer/bin/Release/net10.0/LicenseServer.dll "http://127.0.0.1:$PORT" &
SERVER=$!
trap 'kill $SERVER 2>/dev/null' EXIT
for _ in $(seq 100); do (echo > "/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break; sleep 0.1; done
kill -0 "$SERVER" 2>/dev/null || { echo "the licence stand-in did not start on port $PORT" >&2; exit 1; }

export ALSANOR_API_KEY="${ALSANOR_API_KEY:-dev}"
export ALSANOR_API_BASE="http://127.0.0.1:$PORT"
export ALSANOR_API_URL="http://127.0.0.1:$PORT"
export ALSANOR_LICENSE_URL="http://127.0.0.1:$PORT/api/license/check"
dotnet example/bin/Release/net10.0/Example.dll
