#!/usr/bin/env bash
# Builds the solution and runs every test. The custom-action tests need a machine whose only wired
# interface has an address and no gateway: a network namespace made here (as root) and removed
# afterwards. All tests run inside it and use loopback only.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi

dotnet build CyvaVikForwardProxy.slnx

ns=cyvavik-test
ip netns delete "$ns" 2>/dev/null || true
ip netns add "$ns"
trap 'ip netns delete "$ns"' EXIT
ip -n "$ns" link add fp0 type veth peer name fp1
ip -n "$ns" addr add 198.51.100.10/24 dev fp0
ip -n "$ns" link set fp0 up
ip -n "$ns" link set fp1 up
ip -n "$ns" link set lo up

# Only the .NET 10 runtime is here for the net8.0 proxy; MONO_IOMAP lets the custom actions'
# %PROGRAMDATA%\ChromatographySystem path resolve under Mono.
ip netns exec "$ns" env DOTNET_ROLL_FORWARD=Major MONO_IOMAP=all dotnet test CyvaVikForwardProxy.slnx --no-build
