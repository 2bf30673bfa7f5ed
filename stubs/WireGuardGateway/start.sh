#!/usr/bin/env bash
# Stand-in for the provider's WireGuard gateway, for runs and tests on this machine only: Debian's
# wireguard-go (interface wg0, wireguard-tools' `wg` sets it up) in a network namespace of its own,
# joined to the caller's by a veth pair, plus the gateway's management and session services
# (Program.cs, run in that namespace). Peers are the activations that the stand-in API
# (stubs/TordeTraApi, WireGuardEndpoints.cs) writes to <state>/wg<n>/activations.
# Usage: start.sh <state-dir> [<n>]   (n = gateway server 1..9, seed.json's "wg_server")
# Makes the team CA in <state-dir>/wgpki on first use (openssl; the API signs user certificates with
# it) and the gateway's server certificate and WireGuard key in <state-dir>/wg<n>; writes
# <state-dir>/wg<n>/gateway.json, which the API reads, last.
# Gateway n: veth 172.31.n.1 (caller) / 172.31.n.2 (gateway's outside address: WireGuard on udp 51820,
# management API on tcp 51800), tunnel 10.209.n.0/24 with the gateway at 10.209.n.1 (session
# service on udp 51900). The gateway's build: $WGGW_DLL, else this folder's bin/Debug build.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state="$(mkdir -p "$1" && cd "$1" && pwd)"
n="${2:-1}"
dir="$state/wg$n"
outside="172.31.$n.2"
caller="172.31.$n.1"
gw_ip="10.209.$n.1"
pki="$state/wgpki"
mkdir -p "$dir/activations" "$pki"

if [ -f "$dir/holder.pid" ] && kill -0 "$(cat "$dir/holder.pid")" 2>/dev/null; then
  echo "gateway $n already running" >&2; exit 1
fi
dll="${WGGW_DLL:-$here/bin/Debug/net10.0/WireGuardGateway.dll}"
[ -f "$dll" ] || dotnet build "$here" -v q >/dev/null

# The team CA (EC P-256), made once per state dir, and this gateway's server certificate.
if [ ! -f "$pki/ca.crt" ]; then
  openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 30 \
    -subj "/CN=TordeTra test team CA" -keyout "$pki/ca.key" -out "$pki/ca.crt" 2>/dev/null
  chmod 600 "$pki/ca.key"
fi
if [ ! -f "$dir/server.crt" ]; then
  openssl req -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes \
    -subj "/CN=$outside" -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
  printf 'basicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\nsubjectAltName=IP:%s\n' "$outside" > "$dir/server.ext"
  openssl x509 -req -in "$dir/server.csr" -CA "$pki/ca.crt" -CAkey "$pki/ca.key" -CAcreateserial \
    -days 30 -extfile "$dir/server.ext" -out "$dir/server.crt" 2>/dev/null
  chmod 600 "$dir/server.key"
  (umask 077; wg genkey > "$dir/wgs.key")
fi
rm -f "$dir/gateway.json"

# The gateway's namespace, held by a sleeping process; it (and the veth pair) goes when that ends.
unshare -n sleep infinity </dev/null >/dev/null 2>&1 &
holder=$!
echo "$holder" > "$dir/holder.pid"
trap '"$here/stop.sh" "$state" "$n"' ERR
for _ in $(seq 50); do
  [ "$(readlink /proc/$holder/ns/net)" != "$(readlink /proc/$$/ns/net)" ] && break; sleep 0.1
done
ip link add "wggw$n" type veth peer name veth0 netns "$holder"
ip addr add "$caller/24" dev "wggw$n"
ip link set "wggw$n" up
nsenter -t "$holder" -n sh -c "ip link set lo up && ip addr add $outside/24 dev veth0 && ip link set veth0 up"

# The gateway's WireGuard peer: wireguard-go in the foreground of a background job.
WG_PROCESS_FOREGROUND=1 nsenter -t "$holder" -n wireguard-go wg0 </dev/null >"$dir/wireguard-go.log" 2>&1 &
echo $! > "$dir/wireguard-go.pid"
for _ in $(seq 50); do nsenter -t "$holder" -n ip link show wg0 >/dev/null 2>&1 && break; sleep 0.1; done
nsenter -t "$holder" -n sh -c "wg set wg0 private-key $dir/wgs.key listen-port 51820 && ip addr add $gw_ip/24 dev wg0 && ip link set wg0 up"

nsenter -t "$holder" -n dotnet "$dll" --state "$state" --n "$n" --public-ip "$outside" --private-ip "$gw_ip" \
  --wgm-port 51900 --wgm-public-port 51800 --gw-id "$((100 + n))" </dev/null >"$dir/gateway.log" 2>&1 &
echo $! > "$dir/service.pid"
for _ in $(seq 150); do grep -q listening "$dir/gateway.log" && break; sleep 0.1; done
if ! grep -q listening "$dir/gateway.log"; then
  cat "$dir/gateway.log" >&2; "$here/stop.sh" "$state" "$n"; exit 1
fi

printf '{"gw_public_ip":"%s","wg_port":51820,"gw_private_ip":"%s","client_private_mask":"255.255.255.0","gw_id":%s,"wgs_pub_key":"%s","wgm_port":51900,"wgm_public_port":51800,"client_public_ip":"%s","ca":"%s","ca_key":"%s"}\n' \
  "$outside" "$gw_ip" "$((100 + n))" "$(wg pubkey < "$dir/wgs.key")" "$caller" "$pki/ca.crt" "$pki/ca.key" > "$dir/gateway.json"
echo "gw_public_ip=$outside:51820 gw_private_ip=$gw_ip management=$outside:51800 session=$gw_ip:51900"
