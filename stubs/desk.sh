#!/usr/bin/env bash
# Starts the desk stand-in (desk.py) in its own network namespace, so that it and the app can each
# hold UDP port 7100: a veth pair joins 169.254.71.1 (this side, the app's) to 169.254.71.2 (the
# desk's). Needs root. Type commands such as remote_reset:Show|2|4|3; replies are printed.
set -eu
here=$(dirname "$(readlink -f "$0")")
if ! ip netns list | grep -qw winterdesk; then
    ip netns add winterdesk
    ip link add winterapp type veth peer name winterdesk netns winterdesk
    ip addr add 169.254.71.1/24 dev winterapp
    ip link set winterapp up
    ip netns exec winterdesk ip addr add 169.254.71.2/24 dev winterdesk
    ip netns exec winterdesk ip link set winterdesk up
    ip netns exec winterdesk ip link set lo up
fi
exec ip netns exec winterdesk python3 "$here/desk.py" 169.254.71.2 169.254.71.1
