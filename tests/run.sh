#!/usr/bin/env bash
# Builds, then runs the tests in the namespace dr-agent beside dr-dev, where snmpd answers.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests
conf=$(mktemp)
cleanup() { kill "${snmpd_pid:-}"; ip netns del dr-agent; ip netns del dr-dev; rm -f "$conf"; } 2>/dev/null
trap 'cleanup || true' EXIT
cleanup || true
ip netns add dr-agent
ip netns add dr-dev
ip link add dr-a netns dr-agent type veth peer name dr-d netns dr-dev
ip -n dr-agent addr add 10.77.0.1/24 dev dr-a
ip -n dr-dev addr add 10.77.0.2/24 dev dr-d
for end in dr-agent:dr-a dr-dev:dr-d; do
    ip -n "${end%:*}" link set lo up
    ip -n "${end%:*}" link set "${end#*:}" up
done
printf 'rocommunity public\nsysName dr-device\nsysDescr DorleRio test device\n' > "$conf"
ip netns exec dr-dev snmpd -f -Lo -C -c "$conf" udp:161 > /dev/null 2>&1 &
snmpd_pid=$!
PATH="$PWD/stubs:$PATH" ip netns exec dr-agent xvfb-run -a dotnet test --no-build tests
