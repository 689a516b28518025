#!/usr/bin/env bash
# Part of the stand-in CSOB terminal: gives it a host of its own. CsobTerminalComCommunicator binds
# the terminal's port number on every local address and sends to the terminal's address on that
# same port, so the terminal can't sit on this host's loopback. "up" (as root) makes a network
# namespace for it, joined to this host by a veth pair (this host 10.250.0.1/30, the terminal
# 10.250.0.2/30), and starts "Devices csob-udp 10.250.0.2" in it; "down" stops it and removes both.
# Its log goes to $TERMINAL_LOG (default /tmp/fennobex-terminal.log). Extra arguments after
# "up" are passed to the stand-in (--terminal-id, --card, --card-type, --limit).
set -euo pipefail

ns=fennobex-terminal
pidfile=/tmp/fennobex-terminal.pid
log=${TERMINAL_LOG:-/tmp/fennobex-terminal.log}
here=$(cd "$(dirname "$0")" && pwd)

down() {
    if [ -f "$pidfile" ]; then
        kill "$(cat "$pidfile")" 2>/dev/null || true
        rm -f "$pidfile"
    fi
    ip netns pids "$ns" 2>/dev/null | xargs -r kill 2>/dev/null || true
    ip link del fbx-host 2>/dev/null || true
    ip netns del "$ns" 2>/dev/null || true
}

up() {
    down
    dll=${DEVICES_DLL:-$(ls -t "$here"/Devices/bin/*/net10.0/Devices.dll 2>/dev/null | head -n 1)}
    [ -n "$dll" ] || { echo "build stubs/Devices first (dotnet build)" >&2; exit 1; }

    ip netns add "$ns"
    ip link add fbx-host type veth peer name fbx-terminal
    ip link set fbx-terminal netns "$ns"
    ip addr add 10.250.0.1/30 dev fbx-host
    ip link set fbx-host up
    ip netns exec "$ns" ip addr add 10.250.0.2/30 dev fbx-terminal
    ip netns exec "$ns" ip link set fbx-terminal up
    ip netns exec "$ns" ip link set lo up

    ip netns exec "$ns" dotnet "$dll" csob-udp 10.250.0.2 "$@" </dev/null >/dev/null 2>"$log" &
    echo $! > "$pidfile"
    for _ in $(seq 100); do
        if ip netns exec "$ns" ss -uln | grep -q '10.250.0.2:33333'; then
            return 0
        fi
        sleep 0.1
    done
    echo "the stand-in terminal did not start; see $log" >&2
    exit 1
}

case "${1:-}" in
    up) shift; up "$@" ;;
    down) down ;;
    *) echo "usage: $0 up [stand-in options] | down" >&2; exit 2 ;;
esac
