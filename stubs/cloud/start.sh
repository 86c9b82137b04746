#!/bin/bash
# Starts the stand-in for the product's cloud platform (server.py beside this file) on https://localhost:PORT.
# Usage: stubs/cloud/start.sh [PORT]   (default 8443; STUB_TOKEN_TTL sets the access-token life in seconds)
# Makes a self-signed certificate for localhost once (reused afterwards), trusts it system-wide and in Mono,
# stops a stand-in already on that port (pid file /tmp/toolkit-cloud-stub-PORT.pid), starts a fresh one in the
# background (log stubs/cloud-PORT.log) and waits until it answers.
set -e
PORT="${1:-8443}"
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
CRT=/usr/local/share/ca-certificates/toolkit-cloud-stub.crt
KEY=/etc/ssl/private/toolkit-cloud-stub.key
PIDFILE="/tmp/toolkit-cloud-stub-$PORT.pid"
LOG="$(dirname "$HERE")/cloud-$PORT.log"
URL="https://localhost:$PORT/api/v1/platform/config"

if ! command -v curl >/dev/null || ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq curl openssl ca-certificates >/dev/null
fi

# One certificate for every port and worktree; the lock keeps parallel starts from making two.
(
    flock 9
    if [ ! -s "$CRT" ] || [ ! -s "$KEY" ]; then
        mkdir -p "$(dirname "$CRT")" "$(dirname "$KEY")"
        openssl req -x509 -newkey rsa:2048 -sha256 -days 3650 -nodes -subj "/CN=localhost" \
            -addext "subjectAltName=DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
            -keyout "$KEY.tmp" -out "$CRT.tmp" 2>/dev/null
        chmod 600 "$KEY.tmp"
        mv "$KEY.tmp" "$KEY" && mv "$CRT.tmp" "$CRT"
        update-ca-certificates >/dev/null 2>&1
    fi
    # Mono's store (ca-certificates-mono's hook fills it) must hold this very certificate. cert-sync names
    # entries by subject hash, so replacing an older localhost certificate drops both: a second run adds it.
    if command -v cert-sync >/dev/null; then
        MONO_CERT="/usr/share/.mono/new-certs/Trust/$(openssl x509 -hash -noout -in "$CRT").0"
        for _ in 1 2; do
            cmp -s <(openssl x509 -in "$CRT") <(openssl x509 -in "$MONO_CERT" 2>/dev/null) && break
            cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true
        done
    fi
) 9>/tmp/toolkit-cloud-stub-cert.lock

# Stop the stand-in already serving this port.
if [ -s "$PIDFILE" ]; then
    OLD="$(cat "$PIDFILE")"
    if grep -q "cloud/server.py" "/proc/$OLD/cmdline" 2>/dev/null; then
        kill "$OLD" 2>/dev/null || true
        for _ in $(seq 50); do [ -e "/proc/$OLD" ] || break; sleep 0.1; done
    fi
    rm -f "$PIDFILE"
fi

nohup python3 "$HERE/server.py" "$PORT" "$CRT" "$KEY" >>"$LOG" 2>&1 </dev/null &
echo $! >"$PIDFILE"

for _ in $(seq 60); do
    if curl -s --noproxy localhost -o /dev/null "$URL"; then
        echo "cloud stand-in: https://localhost:$PORT (pid $(cat "$PIDFILE"), log $LOG)"
        exit 0
    fi
    if ! kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then break; fi
    sleep 0.25
done
echo "cloud stand-in did not answer on $URL; see $LOG" >&2
tail -5 "$LOG" >&2
exit 1
