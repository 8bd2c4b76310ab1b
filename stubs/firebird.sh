#!/usr/bin/env bash
# Brings up the Firebird server that the VQSIGEN package's database runs on: Debian's firebird3.0-server,
# installed when it is missing, started on this machine (fbguard, as the firebird user), with SYSDBA given
# the password that VQSIGENProcessor passes. Nothing else in the server is changed.
set -euo pipefail

password='<firebird-password>'

if ! command -v isql-fb >/dev/null || [ ! -x /usr/sbin/fbguard ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq firebird3.0-server >/dev/null
fi

if ! pgrep -x firebird >/dev/null; then
    mkdir -p /run/firebird3.0 && chown firebird:firebird /run/firebird3.0
    su -s /bin/sh firebird -c "/usr/sbin/fbguard -daemon -forever -pidfile /run/firebird3.0/fbguard.pid"
fi

for i in $(seq 1 30); do
    if echo "create or alter user SYSDBA password '$password'; commit;" | isql-fb -q -user SYSDBA /var/lib/firebird/3.0/system/security3.fdb >/dev/null 2>&1; then
        break
    fi
    sleep 1
done

for i in $(seq 1 30); do
    (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && exit 0
    sleep 1
done
echo "firebird.sh: the server is not listening on port 3050" >&2
exit 1
