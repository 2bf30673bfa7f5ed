#!/usr/bin/env bash
# Tries the rasdial.exe stand-in by hand, the way MireZa's IKEv2 agent will use it: stand-in API +
# gateway, login, IKEv2 config fetched, the agent's phonebook written, its connect line run, the
# health ping over the interface, a wrong password, /disconnect.
# Run inside a network namespace of its own: unshare -n stubs/WindowsRas/try.sh
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
gwd="$root/stubs/OpenVpnGateway"
work="$(mktemp -d)"
api=http://127.0.0.1:5082
gw=3a9e4b10-0000-4000-8000-0000000000a1
export PATH="$root/stubs/WindowsRas:$PATH" GW_STATE="$work/state"
ip link set lo up
cleanup() { rasdial.exe /disconnect >/dev/null; kill "${apipid:-}" 2>/dev/null; wait 2>/dev/null; "$gwd/stop.sh" "$GW_STATE"; rm -rf "$work"; }
trap cleanup EXIT

dotnet build -v q "$root/stubs/TordeTraApi" >/dev/null
dotnet "$root/stubs/TordeTraApi/bin/Debug/net10.0/TordeTraApi.dll" --urls $api --gateway-state "$GW_STATE" &
apipid=$!
"$gwd/start.sh" "$GW_STATE" 1
for _ in $(seq 50); do curl -s $api >/dev/null && break; sleep 0.2; done

token=$(curl -s -d team=acme -d username=alice@acme.test -d password=alice-pass $api/auth/login |
  python3 -c 'import json,sys; print(json.load(sys.stdin)["access_token"])')
curl -s -H "Authorization: Bearer $token" -H "User-Agent: os=linux;app_version=1.0.0;build_number=1;device_uuid=try-device;" \
  $api/gateways/$gw/configs/ikev2 | tee "$work/config.json"; echo
field() { python3 -c "import json; print(json.load(open('$work/config.json'))['$1'], end='')"; }
user=$(field vpn_username); pass=$(field vpn_password); client=$(field client_private_ip); gwip=$(field gw_private_ip)

# The agent's phonebook (File.CreateText + WriteLine: CRLF lines, then "\n").
entry=TordeTra-ikev2-K3Z9Q
pbk="$work/rasphone.pbk"
printf '\r\n[%s]\r\nGuid=%s\r\nMEDIA=rastapi\r\nIpPrioritizeRemote=1\r\nDevice=WAN Miniport (IKEv2)\r\nPort=VPN2-0\r\nDEVICE=vpn\r\nPhoneNumber=%s\r\n\n' \
  "$entry" 0a1b2c3d-0000-4000-8000-000000000001 "$(field hostname)" > "$pbk"

# Process.Start("rasdial.exe", args) splits the agent's argument string as Windows does.
rasdial.exe "$entry" "$user" "wrong$pass" /PHONEBOOK:"$pbk" && exit 1 || echo "exit $?"
rasdial.exe "$entry" "$user" "$pass" /PHONEBOOK:"$pbk"
ip -4 addr show TordeTra-ikev2- | grep "inet $client"
ping -s 0 -I "$client" -c 4 "$gwip"
rasdial.exe /disconnect
! ip link show TordeTra-ikev2- 2>/dev/null
echo "try.sh: OK"
