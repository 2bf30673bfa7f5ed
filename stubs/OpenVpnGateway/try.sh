#!/usr/bin/env bash
# Tries the OpenVPN gateway stand-in by hand, the way MireZa's OpenVPN agent will use it: stand-in
# API + gateway, login, config fetched, the agent's three files written, the real openvpn client run
# with the agent's command line, the health ping through the tunnel, SIGTERM over management.
# Run inside a network namespace of its own: unshare -n stubs/OpenVpnGateway/try.sh
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
gwd="$root/stubs/OpenVpnGateway"
work="$(mktemp -d)"
api=http://127.0.0.1:5081
gw=3a9e4b10-0000-4000-8000-0000000000a1
ip link set lo up
cleanup() { kill "${vpn:-}" "${apipid:-}" 2>/dev/null; wait 2>/dev/null; "$gwd/stop.sh" "$work/state"; rm -rf "$work"; }
trap cleanup EXIT

dotnet build -v q "$root/stubs/TordeTraApi" >/dev/null
dotnet "$root/stubs/TordeTraApi/bin/Debug/net10.0/TordeTraApi.dll" --urls $api --gateway-state "$work/state" &
apipid=$!
"$gwd/start.sh" "$work/state" 1
for _ in $(seq 50); do curl -s $api >/dev/null && break; sleep 0.2; done

token=$(curl -s -d team=acme -d username=alice@acme.test -d password=alice-pass $api/auth/login |
  python3 -c 'import json,sys; print(json.load(sys.stdin)["access_token"])')
curl -s -H "Authorization: Bearer $token" -H "User-Agent: os=linux;app_version=1.0.0;build_number=1;device_uuid=try-device;" \
  $api/gateways/$gw/configs/ovpn > "$work/config.json"
field() { python3 -c "import json; v=json.load(open('$work/config.json'))['$1']; print(v, end='')"; }
cd "$work"
# The agent's files: config, "user\r\npass", 16-character management password (WriteLine adds "\n").
printf '%s\n' "$(field ovpn_config_data)" > config.ovpn
printf '%s\r\n%s\n' "$(field vpn_username)" "$(field vpn_password)" > credentials.txt
printf 'Pw0123456789abcd\n' > management.txt
port=$(field management_port); client=$(field client_private_ip); gwip=$(field gw_private_ip)

openvpn --config "config.ovpn" --auth-user-pass "credentials.txt" --auth-nocache \
  --management 127.0.0.1 $port "management.txt" --push-peer-info \
  --setenv UV_GA_OS "linux" --setenv UV_GA_VER "1.0.0" > openvpn.out 2>&1 &
vpn=$!
for _ in $(seq 150); do grep -q "Initialization Sequence Completed\|AUTH_FAILED" openvpn.out && break; sleep 0.2; done
grep "Initialization Sequence Completed" openvpn.out
ip -4 addr show tun0 | grep "inet $client/"
ping -s 0 -I "$client" -c 4 "$gwip"

# Management: password, state on, SIGTERM; the client then prints "process exiting".
exec 3<>/dev/tcp/127.0.0.1/$port
printf 'Pw0123456789abcd\nstate on\nsignal SIGTERM\n' >&3
timeout 10 cat <&3 | grep -m1 EXITING || true
wait $vpn || true
grep "process exiting" openvpn.out
echo "try.sh: OK"
