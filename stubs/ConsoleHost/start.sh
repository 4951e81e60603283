#!/usr/bin/env bash
# Stands in for installing and opening the app on a phone: starts Redis if it is not running, the backend stand-in
# (stubs/ExchangeBackend) on 127.0.0.1, and the app in the console host pointed at both; commands come on standard input.
set -e
cd "$(dirname "$0")/../.."
port="${GALVOBEX_BACKEND_PORT:-5080}"
export GALVOBEX_REDIS="${GALVOBEX_REDIS:-127.0.0.1:6379}" GALVOBEX_BACKEND="${GALVOBEX_BACKEND:-http://127.0.0.1:$port/api}"
redis-cli -h 127.0.0.1 ping >/dev/null 2>&1 || redis-server --bind 127.0.0.1 --daemonize yes >/dev/null
dotnet build -v q -nologo stubs/ExchangeBackend >/dev/null
dotnet build -v q -nologo stubs/ConsoleHost >/dev/null
dotnet stubs/ExchangeBackend/bin/Debug/net10.0/ExchangeBackend.dll --urls "http://127.0.0.1:$port" >/dev/null 2>&1 &
backend=$!
trap 'kill $backend' EXIT
for i in $(seq 50); do (echo >"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
dotnet stubs/ConsoleHost/bin/Debug/net10.0/ConsoleHost.dll
