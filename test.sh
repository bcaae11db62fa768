#!/usr/bin/env bash
# Builds every project and runs all tests.
set -eu
cd "$(dirname "$0")"
dotnet test SmartGuardPlugin.slnx
