#!/usr/bin/env bash
# Builds the tests, then runs them inside a network namespace of their own: loopback only, plus
# 127.0.0.2/32 on lo so the discovery probe has an address whose broadcast is itself. Needs no root.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/EvmeLin.Tests/EvmeLin.Tests.csproj
unshare -rn bash -c '
  ip link set lo up
  ip addr add 127.0.0.2/32 dev lo
  dotnet test tests/EvmeLin.Tests/EvmeLin.Tests.csproj --no-build
'
