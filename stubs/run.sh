#!/usr/bin/env bash
# Builds the solution, starts the stand-in server (stubs/StandInServer) on localhost:11434, points
# the program's settings at it, puts stubs/ on PATH (explorer.exe stand-in), runs the given
# command, then stops the server.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$stubs")
dotnet build "$root/SoldaVik.slnx" -nologo -v q
mono "$stubs/StandInServer/bin/Debug/net48/StandInServer.exe" 11434 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/11434) 2>/dev/null && break; sleep 0.1; done
export OPENAI_BASE_URL=http://localhost:11434/v1
export OLLAMA_HOST=http://localhost:11434
export LICENSE_SERVER_URL=http://localhost:11434/briladex/backend/final
export PATH="$stubs:$PATH"
"$@"
