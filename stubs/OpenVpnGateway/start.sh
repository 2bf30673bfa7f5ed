#!/usr/bin/env bash
# Stand-in for the provider's OpenVPN gateway, for runs and tests on this machine only: Debian's
# real `openvpn` in server mode, in a network namespace of its own joined to the caller's by a veth
# pair. Username/password are those the stand-in API (stubs/TordeTraApi) issued with a config, and
# the tunnel address pushed to the client is the client_private_ip the API returned; both come from
# <state-dir>/users/<vpn_username> (verify.sh, connect.sh).
# Usage: start.sh <state-dir> [<n>]   (n = gateway server 1..9, the "server" of seed.json's gateways)
# Makes a test PKI in <state-dir>/pki on first use (openssl; private keys stay there), and writes
# <state-dir>/gw<n>/gateway.json (remote, port, gw_private_ip, netmask, ca) that the stand-in API reads.
# Gateway n: veth 172.30.n.1 (caller) / 172.30.n.2 (gateway), tcp port 1194, tunnel 10.208.n.0/24
# with the gateway at 10.208.n.1. No default route, nothing pushed but the client's own address.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state="$(mkdir -p "$1" && cd "$1" && pwd)"
n="${2:-1}"
dir="$state/gw$n"
remote="172.30.$n.2"
port=1194
gw_ip="10.208.$n.1"
mkdir -p "$dir" "$state/users" "$state/pki"

if [ -f "$dir/holder.pid" ] && kill -0 "$(cat "$dir/holder.pid")" 2>/dev/null; then
  echo "gateway $n already running" >&2; exit 1
fi

# Test PKI: a CA and the gateway's server certificate (EC P-256), made once per state dir.
pki="$state/pki"
if [ ! -f "$pki/server.crt" ]; then
  openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 30 \
    -subj "/CN=TordeTra test CA" -keyout "$pki/ca.key" -out "$pki/ca.crt" 2>/dev/null
  openssl req -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes \
    -subj "/CN=gateway" -keyout "$pki/server.key" -out "$pki/server.csr" 2>/dev/null
  printf 'basicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyAgreement\nextendedKeyUsage=serverAuth\n' > "$pki/server.ext"
  openssl x509 -req -in "$pki/server.csr" -CA "$pki/ca.crt" -CAkey "$pki/ca.key" -CAcreateserial \
    -days 30 -extfile "$pki/server.ext" -out "$pki/server.crt" 2>/dev/null
  chmod 600 "$pki/ca.key" "$pki/server.key"
fi

# The gateway's namespace, held by a sleeping process; it (and the veth pair) goes when that ends.
unshare -n sleep infinity </dev/null >/dev/null 2>&1 &
holder=$!
echo "$holder" > "$dir/holder.pid"
trap '"$here/stop.sh" "$state" "$n"' ERR
for _ in $(seq 50); do
  [ "$(readlink /proc/$holder/ns/net)" != "$(readlink /proc/$$/ns/net)" ] && break; sleep 0.1
done
ip link add "ovgw$n" type veth peer name veth0 netns "$holder"
ip addr add "172.30.$n.1/24" dev "ovgw$n"
ip link set "ovgw$n" up
nsenter -t "$holder" -n sh -c "ip link set lo up && ip addr add $remote/24 dev veth0 && ip link set veth0 up"

cat > "$dir/server.conf" <<EOF
server 10.208.$n.0 255.255.255.0
topology subnet
proto tcp-server
local $remote
port $port
dev tun
ca $pki/ca.crt
cert $pki/server.crt
key $pki/server.key
dh none
verify-client-cert none
username-as-common-name
script-security 2
setenv GW_STATE $state
setenv GW_SERVER $n
auth-user-pass-verify $here/verify.sh via-file
client-connect $here/connect.sh
keepalive 10 60
verb 3
EOF

# Started under another name than "openvpn": the client agent kills every process of that name.
ln -sf "$(command -v openvpn)" "$dir/ovpn-gateway"
rm -f "$dir/openvpn.log"
nsenter -t "$holder" -n "$dir/ovpn-gateway" --config "$dir/server.conf" --log "$dir/openvpn.log" \
  --writepid "$dir/openvpn.pid" --daemon ovpn-gateway
for _ in $(seq 100); do
  grep -q "Initialization Sequence Completed" "$dir/openvpn.log" 2>/dev/null && break; sleep 0.1
done
if ! grep -q "Initialization Sequence Completed" "$dir/openvpn.log"; then
  cat "$dir/openvpn.log" >&2; "$here/stop.sh" "$state" "$n"; exit 1
fi

printf '{"remote":"%s","port":%s,"gw_private_ip":"%s","netmask":"255.255.255.0","ca":"%s"}\n' \
  "$remote" "$port" "$gw_ip" "$pki/ca.crt" > "$dir/gateway.json"
echo "remote=$remote port=$port gw_private_ip=$gw_ip ca=$pki/ca.crt"
