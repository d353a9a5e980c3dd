#!/usr/bin/env bash
# Installs (when missing) and starts what obnora needs on this machine: PostgreSQL, postfix (SMTP) and the
# Google Cloud Storage stand-in, all on loopback.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
PGPASS="${OBNORA_DB_PASSWORD:-obnora}"

if ! command -v pg_ctlcluster >/dev/null || ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -qq && apt-get install -y -qq postgresql >/dev/null
fi
if ! command -v dotnet >/dev/null; then
  echo "the .NET SDK is needed on PATH" >&2; exit 1
fi

PGVER=$(ls /usr/lib/postgresql | sort -n | tail -1)
if ! pg_lsclusters -h | grep -q "^$PGVER main"; then
  pg_createcluster "$PGVER" main >/dev/null
fi
pg_ctlcluster "$PGVER" main start 2>/dev/null || true
for i in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD '$PGPASS';\"" >/dev/null
# every test host keeps its own pool and Hangfire workers: allow more than the default 100 connections
if [ "$(su postgres -c "psql -tAq -c 'SHOW max_connections'")" -lt 500 ]; then
  su postgres -c "psql -q -c 'ALTER SYSTEM SET max_connections = 500'" >/dev/null
  pg_ctlcluster "$PGVER" main restart
  for i in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
fi

# Mail: postfix on 127.0.0.1:25 takes the program's mails (OTP, verification, password) for any address
# and delivers them all to the local user "obnora" in ~obnora/Maildir (tests read them there).
if ! command -v postfix >/dev/null; then
  echo "postfix postfix/main_mailer_type select Local only" | debconf-set-selections
  echo "postfix postfix/mailname string obnora.local" | debconf-set-selections
  apt-get update -qq && apt-get install -y -qq postfix >/dev/null
fi
id obnora >/dev/null 2>&1 || useradd -m -s /usr/sbin/nologin obnora
echo '/.*/ obnora@localhost' > /etc/postfix/obnora_catchall
postconf -e "inet_interfaces = 127.0.0.1" "inet_protocols = ipv4" "myhostname = obnora.local" \
  "mydestination = localhost, obnora.local" "mynetworks = 127.0.0.0/8" "home_mailbox = Maildir/" \
  "virtual_alias_maps = regexp:/etc/postfix/obnora_catchall" "smtputf8_enable = no"
# (re)start only when it is not already listening
if postfix status >/dev/null 2>&1; then postfix reload >/dev/null 2>&1 || true; else postfix start >/dev/null 2>&1 || true; fi
for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/25) 2>/dev/null && break; sleep 0.5; done

# The PDF stand-in (stubs/QuestPDF) draws with the DejaVu fonts.
if [ ! -d /usr/share/fonts/truetype/dejavu ]; then
  apt-get update -qq && apt-get install -y -qq fonts-dejavu-core >/dev/null
fi

# Google Cloud Storage stand-in (stubs/GoogleCloudStorage/gcs_stub.py) on 127.0.0.1:4443, objects on disk,
# with the stand-in service-account file that GoogleCloudStorage:GCPStorageAuthFile names.
STUBS="${OBNORA_STUBS_DIR:-/tmp/obnora-stubs}"
mkdir -p "$STUBS/gcs/data" "$STUBS/sms"
if [ ! -s "$STUBS/gcs/service-account.json" ]; then
  openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$STUBS/gcs/key.pem" 2>/dev/null
  python3 - "$STUBS/gcs" <<'PY'
import json, sys
d = sys.argv[1]
json.dump({"type": "service_account", "project_id": "obnora-local", "private_key_id": "stand-in",
           "private_key": open(d + "/key.pem").read(), "client_email": "obnora@obnora-local.iam.gserviceaccount.com",
           "client_id": "1", "token_uri": "http://127.0.0.1:4443/token"}, open(d + "/service-account.json", "w"))
PY
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/4443) 2>/dev/null; then
  nohup python3 "$(dirname "$0")/../stubs/GoogleCloudStorage/gcs_stub.py" 4443 "$STUBS/gcs/data" >"$STUBS/gcs/stub.log" 2>&1 &
  for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/4443) 2>/dev/null && break; sleep 0.5; done
fi

# Microsoft Graph mail + identity platform stand-in (stubs/MicrosoftGraph/graph_stub.py) on 127.0.0.1:4444,
# mailboxes kept on disk under $STUBS/graph (settings MicrosoftGraph:BaseUrl, Outlook:TokenEndpoint).
mkdir -p "$STUBS/graph"
if ! (exec 3<>/dev/tcp/127.0.0.1/4444) 2>/dev/null; then
  nohup python3 "$(dirname "$0")/../stubs/MicrosoftGraph/graph_stub.py" 4444 "$STUBS/graph" >"$STUBS/graph/stub.log" 2>&1 &
  for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/4444) 2>/dev/null && break; sleep 0.5; done
fi

# DNS for POST api/emails/resolve-email-server (setting Dns:NameServer): dnsmasq from Debian's packages on
# 127.0.0.1:53, answering MX records for the stand-in mail domains only (outlook.test -> Outlook, gmail.test -> Google).
if ! command -v dnsmasq >/dev/null; then
  apt-get update -qq && apt-get install -y -qq dnsmasq-base >/dev/null
fi
if ! pgrep -f "dnsmasq --conf-file=/dev/null --pid-file=$STUBS/dnsmasq.pid" >/dev/null; then
  dnsmasq --conf-file=/dev/null --pid-file="$STUBS/dnsmasq.pid" --listen-address=127.0.0.1 --bind-interfaces --port=53 \
    --no-resolv --no-hosts --user=root --mx-host=outlook.test,outlook-test.mail.protection.outlook.com,10 \
    --mx-host=gmail.test,aspmx.l.google.com,1
fi
# Mail accounts for MailController: dovecot (IMAP) and postfix (SMTP submission) on loopback, for the accounts
# mail1@, mail2@ and mail3@mail.obnora.local (passwords mail1-secret, mail2-secret, mail3-secret). The code connects
# with TLS on connect and picks its sending path by the server's name, so the servers answer as "gmail.localhost"
# (127.0.0.1, in /etc/hosts) with a self-signed certificate that the system trusts: IMAP 143 (plain login allowed)
# and 993 (TLS), SMTP 465 (TLS, login through dovecot). Postfix delivers these addresses into their dovecot
# mailboxes (/var/mail/obnora/<domain>/<user>); every other address that comes in on port 25 still goes to ~obnora/Maildir
# (mail submitted on 465 skips that catch-all).
MAILHOST=gmail.localhost MAILDOMAIN=mail.obnora.local
if ! command -v dovecot >/dev/null; then
  apt-get update -qq && apt-get install -y -qq dovecot-imapd >/dev/null
fi
grep -q " $MAILHOST\$" /etc/hosts || echo "127.0.0.1 $MAILHOST" >> /etc/hosts
id vmail >/dev/null 2>&1 || useradd -r -m -d /var/mail/obnora -s /usr/sbin/nologin vmail
mkdir -p /etc/obnora-mail /var/mail/obnora && chown vmail:vmail /var/mail/obnora
if [ ! -s /etc/obnora-mail/server.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$MAILHOST" -keyout /etc/obnora-mail/server.key \
    -out /etc/obnora-mail/server.crt -addext "subjectAltName=DNS:$MAILHOST,DNS:localhost,IP:127.0.0.1" 2>/dev/null
  cp /etc/obnora-mail/server.crt /usr/local/share/ca-certificates/obnora-mail.crt && update-ca-certificates >/dev/null 2>&1
fi
printf '%s\n' "mail1@$MAILDOMAIN:{PLAIN}mail1-secret" "mail2@$MAILDOMAIN:{PLAIN}mail2-secret" "mail3@$MAILDOMAIN:{PLAIN}mail3-secret" > /etc/dovecot/obnora-users
VUID=$(id -u vmail) VGID=$(id -g vmail)
cat > /etc/dovecot/obnora.conf <<CONF
listen = 127.0.0.1
protocols = imap
ssl = yes
ssl_cert = </etc/obnora-mail/server.crt
ssl_key = </etc/obnora-mail/server.key
disable_plaintext_auth = no
auth_mechanisms = plain login
mail_location = maildir:/var/mail/obnora/%d/%n
log_path = /var/log/dovecot-obnora.log
passdb {
  driver = passwd-file
  args = /etc/dovecot/obnora-users
}
userdb {
  driver = static
  args = uid=$VUID gid=$VGID home=/var/mail/obnora/%d/%n
}
namespace inbox {
  inbox = yes
  mailbox Drafts {
    auto = subscribe
    special_use = \Drafts
  }
  mailbox Sent {
    auto = subscribe
    special_use = \Sent
  }
  mailbox Trash {
    auto = subscribe
    special_use = \Trash
  }
  mailbox Junk {
    auto = subscribe
    special_use = \Junk
  }
  mailbox Archive {
    auto = subscribe
    special_use = \Archive
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
CONF
if (exec 3<>/dev/tcp/127.0.0.1/993) 2>/dev/null; then doveadm -c /etc/dovecot/obnora.conf reload; else dovecot -c /etc/dovecot/obnora.conf; fi
printf '%s\n' "/^(.*@${MAILDOMAIN//./\\.})\$/ \${1}" '/.*/ obnora@localhost' > /etc/postfix/obnora_catchall
printf '%s\n' "mail1@$MAILDOMAIN $MAILDOMAIN/mail1/" "mail2@$MAILDOMAIN $MAILDOMAIN/mail2/" "mail3@$MAILDOMAIN $MAILDOMAIN/mail3/" > /etc/postfix/obnora_mailboxes
postconf -e "virtual_mailbox_domains = $MAILDOMAIN" "virtual_mailbox_base = /var/mail/obnora" \
  "virtual_alias_domains =" "virtual_mailbox_maps = texthash:/etc/postfix/obnora_mailboxes" "virtual_uid_maps = static:$VUID" "virtual_gid_maps = static:$VGID"
postconf -M "smtps/inet=smtps inet n - n - - smtpd"
postconf -P "smtps/inet/smtpd_tls_wrappermode=yes" "smtps/inet/smtpd_sasl_auth_enable=yes" "smtps/inet/smtpd_sasl_type=dovecot" \
  "smtps/inet/smtpd_sasl_path=private/auth" "smtps/inet/smtpd_tls_cert_file=/etc/obnora-mail/server.crt" \
  "smtps/inet/smtpd_tls_key_file=/etc/obnora-mail/server.key" "smtps/inet/smtpd_tls_security_level=encrypt" \
  "smtps/inet/smtpd_recipient_restrictions=permit_sasl_authenticated,reject" "smtps/inet/receive_override_options=no_address_mappings"
postfix reload >/dev/null 2>&1 || true
for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/465) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/993) 2>/dev/null && break; sleep 0.5; done
