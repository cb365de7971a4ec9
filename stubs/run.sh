#!/usr/bin/env bash
# Builds the solution, starts Xvfb when there is no DISPLAY, starts the stand-in server
# (stubs/StandInServer) on localhost:11434, points the program's settings at it, puts stubs/ on
# PATH (explorer.exe stand-in), runs the given command, then stops what it started.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$stubs")
dotnet build "$root/SoldaVik.slnx" -nologo -v q
started=()
trap 'kill "${started[@]}" 2>/dev/null' EXIT
if [ -z "${DISPLAY:-}" ]; then
  n=90
  while [ -e "/tmp/.X11-unix/X$n" ] || [ -e "/tmp/.X$n-lock" ]; do n=$((n + 1)); done
  Xvfb ":$n" -screen 0 1400x900x24 -nolisten tcp &
  started+=($!)
  export DISPLAY=":$n"
  for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
fi
mono "$stubs/StandInServer/bin/Debug/net48/StandInServer.exe" 11434 &
started+=($!)
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/11434) 2>/dev/null && break; sleep 0.1; done
export OPENAI_BASE_URL=http://localhost:11434/v1
export OLLAMA_HOST=http://localhost:11434
export LICENSE_SERVER_URL=http://localhost:11434/briladex/backend/final
export PATH="$stubs:$PATH"
"$@"
