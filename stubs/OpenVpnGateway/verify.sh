#!/bin/sh
# OpenVPN gateway stand-in (see start.sh): auth-user-pass-verify script. Accepts the username and
# password only if the stand-in API issued them for this gateway server with an OpenVPN config:
# $GW_STATE/users/<name> holds password, client ip, netmask, server, device uuid, user uuid, protocol
# (one per line).
user="$(sed -n 1p "$1")"
pass="$(sed -n 2p "$1")"
case "$user" in ''|*[!A-Za-z0-9_-]*) exit 1 ;; esac
f="$GW_STATE/users/$user"
[ -f "$f" ] || exit 1
[ "$(sed -n 1p "$f")" = "$pass" ] && [ "$(sed -n 4p "$f")" = "$GW_SERVER" ] && [ "$(sed -n 7p "$f")" = ovpn ]
