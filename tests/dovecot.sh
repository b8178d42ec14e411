#!/usr/bin/env bash
# Local IMAP host for the mail watcher test: Debian's dovecot-imapd on 127.0.0.1:993 (TLS) with one
# passwd-file user (coreshield / coreshield-test) and a self-signed certificate that Mono trusts.
# Run as root (from .ci/run). Running it again restarts dovecot with an empty mailbox.
set -e
if ! command -v dovecot >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd openssl ca-certificates >/dev/null
fi
d=/etc/coreshield-dovecot
mkdir -p $d
if [ ! -f $d/cert.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1" -keyout $d/key.pem -out $d/cert.pem 2>/dev/null
  cp $d/cert.pem /usr/local/share/ca-certificates/coreshield-dovecot.crt
  update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
echo 'coreshield:{PLAIN}coreshield-test::::::' > $d/users
cat > $d/dovecot.conf <<CONF
protocols = imap
listen = 127.0.0.1
base_dir = /run/coreshield-dovecot
log_path = /var/log/coreshield-dovecot.log
ssl = required
ssl_cert = <$d/cert.pem
ssl_key = <$d/key.pem
ssl_min_protocol = TLSv1.2
first_valid_uid = 8
passdb {
  driver = passwd-file
  args = scheme=PLAIN $d/users
}
userdb {
  driver = static
  args = uid=mail gid=mail home=/var/lib/coreshield-dovecot/%u
}
mail_location = maildir:~/Maildir
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
CONF
# Stop the package's own instance if its install started one (it would hold port 993), then ours.
dovecot stop 2>/dev/null || true
dovecot -c $d/dovecot.conf stop 2>/dev/null || true
sleep 1
rm -rf /var/lib/coreshield-dovecot
install -d -o mail -g mail /var/lib/coreshield-dovecot
dovecot -c $d/dovecot.conf </dev/null >/dev/null 2>&1
for i in $(seq 20); do (exec 3<>/dev/tcp/127.0.0.1/993) 2>/dev/null && exit 0; sleep 0.5; done
echo "dovecot did not start; see /var/log/coreshield-dovecot.log" >&2; exit 1
