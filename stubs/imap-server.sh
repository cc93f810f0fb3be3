#!/usr/bin/env bash
# Stand-in for the mailbox's IMAP server: installs and (re)starts Debian's real Dovecot on 127.0.0.1:993
# with dovecot.conf beside this file, trusts its self-signed certificate and points imap.mailbox.example here.
set -euo pipefail
conf="$(cd "$(dirname "$0")" && pwd)/dovecot.conf"
run=/var/lib/imap-stand-in

if ! command -v dovecot >/dev/null || ! command -v openssl >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd openssl ca-certificates >/dev/null
fi

mkdir -p "$run/home"
chown mail:mail "$run/home"
if [ ! -f "$run/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=imap.mailbox.example" \
    -addext "subjectAltName=DNS:imap.mailbox.example,DNS:localhost" \
    -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
fi
cp "$run/cert.pem" /usr/local/share/ca-certificates/imap-stand-in.crt
update-ca-certificates >/dev/null 2>&1
printf 'user:{PLAIN}<password>\n' > "$run/users"
grep -q 'imap\.mailbox\.example' /etc/hosts || echo '127.0.0.1 imap.mailbox.example' >> /etc/hosts

dovecot -c "$conf" stop 2>/dev/null || true
for _ in $(seq 50); do pgrep -x dovecot >/dev/null || break; sleep 0.1; done
dovecot -c "$conf"
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/993) 2>/dev/null && exit 0; sleep 0.1; done
echo "Dovecot did not start, see $run/dovecot.log" >&2
exit 1
