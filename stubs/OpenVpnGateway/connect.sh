#!/bin/sh
# OpenVPN gateway stand-in (see start.sh): client-connect script. Pushes the tunnel address the
# stand-in API gave this user (client_private_ip, line 2 and 3 of $GW_STATE/users/<name>).
f="$GW_STATE/users/$common_name"
[ -f "$f" ] || exit 1
echo "ifconfig-push $(sed -n 2p "$f") $(sed -n 3p "$f")" > "$1"
