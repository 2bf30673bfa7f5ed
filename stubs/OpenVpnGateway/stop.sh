#!/usr/bin/env bash
# Stops the OpenVPN gateway stand-in started by start.sh: its openvpn server, then the process that
# holds its network namespace (the veth pair goes with it). The state dir (PKI, gateway.json,
# issued users) stays, so a restarted gateway accepts configs already issued.
# Usage: stop.sh <state-dir> [<n>]
set -uo pipefail
dir="$1/gw${2:-1}"
for f in openvpn.pid holder.pid; do
  [ -f "$dir/$f" ] || continue
  pid="$(cat "$dir/$f")"
  kill "$pid" 2>/dev/null
  for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  kill -9 "$pid" 2>/dev/null
  rm -f "$dir/$f"
done
exit 0
