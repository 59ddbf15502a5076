#!/bin/bash
# Stand-in for the internet, run as root: two network namespaces joined by a veth pair. The PC's
# side has an address and a default route via the other side (the gateway), which also holds the
# two probe targets of each family and runs speed_server.py. COMMAND runs in the PC's namespace
# with the settings pointing there; all that was made is removed when it ends.
# Usage: stubs/internet.sh COMMAND...
set -eu
here=$(cd "$(dirname "$0")" && pwd)
pc=moniteur-pc-$$ net=moniteur-net-$$
cleanup() {
    [ -n "${server:-}" ] && kill "$server" 2>/dev/null
    ip netns del "$pc" 2>/dev/null
    ip netns del "$net" 2>/dev/null
    return 0
}
trap cleanup EXIT
ip netns add "$pc"
ip netns add "$net"
ip link add pc0 netns "$pc" type veth peer name gw0 netns "$net"
in_pc() { ip netns exec "$pc" "$@"; }
in_net() { ip netns exec "$net" "$@"; }
in_pc ip link set lo up
in_pc ip link set pc0 up
in_pc ip addr add 10.77.0.2/24 dev pc0
in_pc ip -6 addr add fd77::2/64 dev pc0 nodad
in_pc ip route add default via 10.77.0.1
in_pc ip -6 route add default via fd77::1
in_net ip link set lo up
in_net ip link set gw0 up
in_net ip addr add 10.77.0.1/24 dev gw0
in_net ip -6 addr add fd77::1/64 dev gw0 nodad
in_net ip addr add 10.77.1.1/32 dev lo
in_net ip addr add 10.77.2.1/32 dev lo
in_net ip -6 addr add fd77:1::1/128 dev lo
in_net ip -6 addr add fd77:2::1/128 dev lo
ip netns exec "$net" python3 "$here/speed_server.py" 10.77.0.1 8080 &
server=$!
until in_net python3 -c "import socket; socket.create_connection(('10.77.0.1', 8080))" 2>/dev/null; do sleep 0.1; done
export MONITEUR_CIBLE_A=10.77.1.1 MONITEUR_CIBLE_B=10.77.2.1 MONITEUR_CIBLE_A6=fd77:1::1 MONITEUR_CIBLE_B6=fd77:2::1
export MONITEUR_SERVEUR_MESURE=http://10.77.0.1:8080
in_pc "$@"
