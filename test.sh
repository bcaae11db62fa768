#!/usr/bin/env bash
# Builds every project and runs all tests, with a nats-server of their own on 127.0.0.1:4223.
set -eu
cd "$(dirname "$0")"
nats-server -a 127.0.0.1 -p 4223 --auth test-token >/dev/null 2>&1 & nats=$!
trap 'kill $nats 2>/dev/null || true' EXIT
dotnet build SmartGuardPlugin.slnx
dotnet test SmartGuardPlugin.slnx --no-build
