#!/usr/bin/env bash
# Installs and starts the hosts the service needs here: Mono (with mono-service, the
# stand-in for the Service Control Manager) and a Firebird 3 server on localhost:3050.
# SYSDBA gets the password that src/App.config and the example script use.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if ! command -v mono-service >/dev/null || ! command -v fbguard >/dev/null; then
    apt-get update
    apt-get install -y mono-complete mono-4.0-service firebird3.0-server firebird3.0-utils
fi
if ! pgrep -x fbguard >/dev/null; then
    mkdir -p /run/firebird3.0 /var/lib/firebird/data
    chown firebird:firebird /run/firebird3.0 /var/lib/firebird/data
    echo "create or alter user SYSDBA password 'masterkey' using plugin Srp;" |
        isql-fb -user SYSDBA /var/lib/firebird/3.0/system/security3.fdb
    su -s /bin/sh firebird -c "/usr/sbin/fbguard -daemon -forever"
    for _ in $(seq 30); do (echo > /dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done
fi
