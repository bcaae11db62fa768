#!/usr/bin/env bash
# Starts the plug-in in the POS host stand-in (commands on standard input), with nats-server and the SmartGuard
# server stand-in on 127.0.0.1 beside it; both stop when the host ends.
set -eu
cd "$(dirname "$0")"
dotnet build SmartGuardPlugin.slnx -v q -nologo >&2
nats-server -a 127.0.0.1 -p 4222 --auth smartguard-dev >/dev/null 2>&1 & nats=$!
mono stubs/SmartGuardServer/bin/Debug/net48/SmartGuardServer.exe & server=$!
trap 'kill $nats $server 2>/dev/null' EXIT
for port in 4222 8190; do
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
mono stubs/FrontHost/bin/Debug/net48/FrontHost.exe "$@"
