#!/usr/bin/env bash
# Stops the WireGuard gateway stand-in started by start.sh: its services, its wireguard-go, then the
# process that holds its network namespace (the veth pair goes with it). The state dir (team CA,
# keys, activations) stays.
# Usage: stop.sh <state-dir> [<n>]
set -uo pipefail
dir="$1/wg${2:-1}"
rm -f "$dir/gateway.json"
for f in service.pid wireguard-go.pid holder.pid; do
  [ -f "$dir/$f" ] || continue
  pid="$(cat "$dir/$f")"
  kill "$pid" 2>/dev/null
  for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  kill -9 "$pid" 2>/dev/null
  rm -f "$dir/$f"
done
exit 0
