#!/usr/bin/env bash
# Starts Samba's smbd alone (no nmbd) on 127.0.0.1 port 445 with a read-only guest share named
# "share" of the folder given, its state in a temporary folder; an smbd that this script started
# before is stopped first. Needs root. Usage: stubs/smb.sh FOLDER
set -eu
share=$(readlink -f "${1:?usage: smb.sh FOLDER}")
mkdir -p "$share"
chmod a+rx "$share"
export PATH="$PATH:/usr/sbin"
old=$(cat /tmp/winterremote-smbd.pid 2>/dev/null || true)
if [ -n "$old" ] && [ "$(cat /proc/$old/comm 2>/dev/null)" = smbd ]; then
    kill "$old"
    sleep 1
fi
state=$(mktemp -d /tmp/winterremote-smb.XXXXXX)
cat > "$state/smb.conf" <<CONF
[global]
    interfaces = 127.0.0.1
    bind interfaces only = yes
    smb ports = 445
    disable netbios = yes
    server role = standalone server
    map to guest = bad user
    guest account = nobody
    load printers = no
    printcap name = /dev/null
    lock directory = $state
    state directory = $state
    cache directory = $state
    private dir = $state
    pid directory = $state
    log file = $state/log
[share]
    path = $share
    read only = yes
    guest ok = yes
CONF
setsid smbd --daemon --no-process-group --configfile="$state/smb.conf"
for i in $(seq 50); do
    if [ -f "$state/smbd.pid" ] && (exec 3<>/dev/tcp/127.0.0.1/445) 2>/dev/null; then
        cp "$state/smbd.pid" /tmp/winterremote-smbd.pid
        echo "smbd serves $share as smb://127.0.0.1/share on port 445"
        exit 0
    fi
    sleep 0.2
done
echo "smbd did not start; see $state/log" >&2
exit 1
