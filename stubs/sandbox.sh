#!/usr/bin/env bash
# Test sandbox, not part of VelviRix: runs a command (as root) inside a network namespace of its
# own, so the daemon's routes, rules, nftables and DNS never touch this machine's. The namespace
# gets its loopback and a veth pair with both ends inside it (one with an address and the default
# route) as its physical network; nothing leaves it. The command also gets a private /etc (an overlay, so the daemon may
# rewrite /etc/resolv.conf) and private /var/lib/velvirix and /var/log/velvirix. The control socket
# in /run/velvirix stays reachable from outside, except with --test, which makes /run/velvirix (and
# the service's /usr/share/VelviRix) private too and uses a namespace of its own, so tests never meet
# a running daemon. The overlay's folder in /tmp goes when the command ends.
# usage: stubs/sandbox.sh [--test] COMMAND [ARGS...]   (VRX_NS=NAME names the --test namespace)
#        stubs/sandbox.sh --down [--test]     removes the namespace
set -euo pipefail
ns=velvirix private_run=0 down=0
while [[ $# -gt 0 ]]; do
    case "$1" in
        --test) ns=${VRX_NS:-velvirix-test} private_run=1; shift ;;
        --down) down=1; shift ;;
        *) break ;;
    esac
done
if [[ $down == 1 ]]; then ip netns del "$ns" 2>/dev/null || true; exit 0; fi
if [[ ! -e /run/netns/$ns ]]; then
    ip netns add "$ns"
    ip -n "$ns" link set lo up
    ip -n "$ns" link add vrx0 type veth peer name vrx1
    ip -n "$ns" link set vrx1 up
    ip -n "$ns" addr add 192.0.2.2/24 dev vrx0
    ip -n "$ns" link set vrx0 up
    ip -n "$ns" route add default via 192.0.2.1 dev vrx0 onlink
fi
state=$(mktemp -d /tmp/velvirix-sandbox.XXXXXX)
trap 'rm -rf "$state"' EXIT
mkdir -p "$state/upper" "$state/work" /var/lib/velvirix /var/log/velvirix /run/velvirix
ip netns exec "$ns" unshare --mount --propagation private \
    env SANDBOX_STATE="$state" PRIVATE_RUN="$private_run" bash -c '
    set -e
    mount -t overlay overlay -o "lowerdir=/etc,upperdir=$SANDBOX_STATE/upper,workdir=$SANDBOX_STATE/work" /etc
    rm -f /etc/resolv.conf
    echo "nameserver 127.0.0.1" > /etc/resolv.conf
    mount -t tmpfs tmpfs /var/lib/velvirix
    mount -t tmpfs tmpfs /var/log/velvirix
    if [ "$PRIVATE_RUN" = 1 ]; then
        mkdir -p /usr/share/VelviRix
        mount -t tmpfs tmpfs /run/velvirix
        mount -t tmpfs tmpfs /usr/share/VelviRix
    fi
    exec "$@"' sandbox "$@"
