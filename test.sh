#!/usr/bin/env bash
# Builds every project and runs all tests.
set -eu
cd "$(dirname "$0")"
dotnet build SmartGuardPlugin.slnx
dotnet test SmartGuardPlugin.slnx --no-build
