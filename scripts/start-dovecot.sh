#!/usr/bin/env bash
# Starts Debian's dovecot on 127.0.0.1 for runs and tests: IMAPS 993 and POP3S 995 with a
# self-signed certificate, and one passwd-file user, helpdesk / helpdesk-secret.
# The folder it keeps its files in is $MQ_DOVECOT_DIR, /tmp/mqdovecot by default.
set -euo pipefail
dir=${MQ_DOVECOT_DIR:-/tmp/mqdovecot}
mkdir -p "$dir/run" "$dir/mail"
chown mail:mail "$dir/mail"
[ -f "$dir/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
echo 'helpdesk:{PLAIN}helpdesk-secret' > "$dir/users"
cat > "$dir/dovecot.conf" <<CONF
protocols = imap pop3
listen = 127.0.0.1
base_dir = $dir/run
log_path = $dir/dovecot.log
ssl = required
ssl_cert = <$dir/cert.pem
ssl_key = <$dir/key.pem
auth_mechanisms = plain login
first_valid_uid = 1
mail_location = maildir:$dir/mail/%u
passdb {
  driver = passwd-file
  args = $dir/users
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$dir/mail/%u
}
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 0
  }
  inet_listener pop3s {
    port = 995
    ssl = yes
  }
}
CONF
if [ -f "$dir/run/master.pid" ] && kill -0 "$(cat "$dir/run/master.pid")" 2>/dev/null; then
    dovecot -c "$dir/dovecot.conf" reload
else
    dovecot -c "$dir/dovecot.conf"
fi
for i in $(seq 1 50); do
    (exec 3<>/dev/tcp/127.0.0.1/993) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/995) 2>/dev/null && exit 0
    sleep 0.2
done
echo "dovecot did not start; see $dir/dovecot.log" >&2
exit 1
