#!/usr/bin/env bash
# Builds the solution and runs the tests against a Samba server of its own on 127.0.0.1:445.
set -uo pipefail
cd "$(dirname "$0")/.."

NAS_USER=vaultnas
NAS_PASSWORD='NasTest-Pass1'

if ! command -v smbd >/dev/null 2>&1; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends samba >/dev/null || exit 1
fi
id "$NAS_USER" >/dev/null 2>&1 || useradd -M -s /usr/sbin/nologin "$NAS_USER" || exit 1

tmp=$(mktemp -d)
mkdir -p "$tmp"/{private,state,lock,cache,pid,ncalrpc,vault,guest,home}
chown "$NAS_USER" "$tmp/vault"
chmod 0777 "$tmp/guest"
chmod 0755 "$tmp"
cat > "$tmp/smb.conf" <<CONF
[global]
    interfaces = 127.0.0.1
    bind interfaces only = yes
    smb ports = 445
    disable netbios = yes
    server min protocol = SMB2_02
    server role = standalone server
    map to guest = Bad User
    guest account = nobody
    passdb backend = tdbsam:$tmp/private/passdb.tdb
    private dir = $tmp/private
    state directory = $tmp/state
    lock directory = $tmp/lock
    cache directory = $tmp/cache
    pid directory = $tmp/pid
    ncalrpc dir = $tmp/ncalrpc
    log file = $tmp/smbd.log
    load printers = no
    printcap name = /dev/null
    disable spoolss = yes
[vault]
    path = $tmp/vault
    valid users = $NAS_USER
    read only = no
[guest]
    path = $tmp/guest
    guest ok = yes
    read only = no
    create mask = 0666
    directory mask = 0777
CONF
printf '%s\n%s\n' "$NAS_PASSWORD" "$NAS_PASSWORD" | smbpasswd -c "$tmp/smb.conf" -s -a "$NAS_USER" >/dev/null || exit 1

# Its own session: on exit smbd signals its whole process group.
setsid smbd --foreground --no-process-group -s "$tmp/smb.conf" &
smbd_pid=$!
trap 'kill "$smbd_pid" 2>/dev/null; wait "$smbd_pid" 2>/dev/null; rm -rf "$tmp"' EXIT
for _ in $(seq 100); do
    (echo >/dev/tcp/127.0.0.1/445) 2>/dev/null && break
    sleep 0.1
done

export EVLAVIO_NAS_HOST=localhost EVLAVIO_NAS_SHARE=vault EVLAVIO_NAS_GUEST_SHARE=guest
export EVLAVIO_NAS_USER="$NAS_USER" EVLAVIO_NAS_PASSWORD="$NAS_PASSWORD"
export XDG_CONFIG_HOME="$tmp/home"

# dotnet test alone builds only the test projects and what they reference; the app is built too.
{ dotnet build EvlaVio.slnx && dotnet test EvlaVio.slnx --no-build; } 2>&1 | tee "$tmp/test.log"
status=${PIPESTATUS[0]}
count() { grep -oE "$1: +[0-9]+" "$tmp/test.log" | awk '{ n += $2 } END { print n + 0 }'; }
passed=$(count Passed) failed=$(count Failed)
echo "$passed passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
