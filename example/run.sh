#!/usr/bin/env bash
# Runs one example session: starts the DashScope stand-in with SESSION.replies, then the example
# program, which drives the component NICKNAME with the lines of SESSION.session.
# Usage (from the project's root, after `dotnet build`): bash example/run.sh NICKNAME example/SESSION
set -e
cd "$(dirname "$0")/.."
port=${PORT:-18080}
mono stubs/DashScope/bin/Debug/net48/DashScope.exe "$port" sk-example "$2.replies" &
trap 'kill $!' EXIT
for _ in $(seq 100); do (: > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
DASHSCOPE_BASE_URL="http://127.0.0.1:$port/v1" mono example/bin/Debug/net48/Example.exe "$1" < "$2.session"
