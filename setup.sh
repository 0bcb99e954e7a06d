#!/usr/bin/env bash
# Installs (once) and starts the servers that the tests and the programs need, on loopback:
# PostgreSQL 15 (databases "storage" and "pages", user "backend") and RabbitMQ (user "guest").
# Safe to run again: what is installed, created or running is left as it is.
set -euo pipefail
cd "$(dirname "$0")"

need=()
[ -x /usr/lib/postgresql/15/bin/postgres ] || need+=(postgresql)
command -v rabbitmq-server >/dev/null || need+=(rabbitmq-server)
if [ ${#need[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y -q "${need[@]}" >/dev/null || { apt-get update -q >/dev/null && apt-get install -y -q "${need[@]}" >/dev/null; }
fi

# PostgreSQL on 127.0.0.1:5432
pg_lsclusters -h | grep -q '^15 *main' || pg_createcluster 15 main >/dev/null
pg_conftool 15 main set listen_addresses localhost
pg_lsclusters -h | grep -q '^15 *main.*online' || pg_ctlcluster 15 main start
for i in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
psql_su() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA $*"; }
[ "$(psql_su "-c \"select 1 from pg_roles where rolname='backend'\"")" = 1 ] ||
  psql_su "-c \"create role backend login superuser password 'backend'\""
for db in storage pages; do
  [ "$(psql_su "-c \"select 1 from pg_database where datname='$db'\"")" = 1 ] ||
    psql_su "-c \"create database $db owner backend\""
done

# Schemas shipped with the main code (each file creates only what is missing)
schema() { PGOPTIONS=--client-min-messages=warning PGPASSWORD=backend psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U backend -d "$1" -f "$2" >/dev/null; }
schema storage TORTELIO.Storage.Dal.Postgre.Impl/Schema/storage.sql   # first: the other files fill its tables
for f in $(ls TORTELIO.Storage.Dal.Postgre.Impl/Schema/*.sql TORTELIO.Dialogs.Service/Schema/*.sql 2>/dev/null | grep -v /storage.sql); do
  schema storage "$f"
done

# RabbitMQ on 127.0.0.1:5672
if ! rabbitmqctl -q status >/dev/null 2>&1; then
  mkdir -p /etc/rabbitmq
  grep -qs '^listeners.tcp' /etc/rabbitmq/rabbitmq.conf || echo 'listeners.tcp.default = 127.0.0.1:5672' >> /etc/rabbitmq/rabbitmq.conf
  rabbitmq-server -detached >/dev/null 2>&1
  rabbitmqctl -q wait --timeout 60 /var/lib/rabbitmq/mnesia/rabbit@$(hostname -s).pid >/dev/null 2>&1 || rabbitmqctl -q await_startup >/dev/null
fi
# A virtual host of its own for the processing host's tests: its handlers take no message of the
# other test runs.
rabbitmqctl -q list_vhosts | grep -qx processing-tests ||
  { rabbitmqctl -q add_vhost processing-tests && rabbitmqctl -q set_permissions -p processing-tests guest '.*' '.*' '.*'; }
# Throwaway test certificate of the SSO host (009 signs its SAML requests with it; the IdP stand-in trusts it)
if [ ! -s /var/lib/backend/sso-sp-test.pfx ]; then
  mkdir -p /var/lib/backend && t=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=sso-sp-test -keyout "$t/k.pem" -out "$t/c.pem" 2>/dev/null
  openssl pkcs12 -export -inkey "$t/k.pem" -in "$t/c.pem" -passout pass:test -out /var/lib/backend/sso-sp-test.pfx
  rm -rf "$t"
fi
# Throwaway test certificate of the storage API host's OAuth 2.0 server (OAuth20:SigningCertificateFile):
# it signs the access and refresh tokens
if [ ! -s /var/lib/backend/oauth20-test.pfx ]; then
  mkdir -p /var/lib/backend && t=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=oauth20-test -keyout "$t/k.pem" -out "$t/c.pem" 2>/dev/null
  openssl pkcs12 -export -inkey "$t/k.pem" -in "$t/c.pem" -passout pass: -out /var/lib/backend/oauth20-test.pfx
  rm -rf "$t"
fi
# OpenLDAP (slapd) on 127.0.0.1:3389 for the LDAP import: base dc=backend,dc=local (admin
# cn=admin,dc=backend,dc=local, password backend), users anna, boris and vera in ou=people
# (password secret, uidNumber 10001 to 10003), group staff in ou=groups.
command -v slapd >/dev/null || { export DEBIAN_FRONTEND=noninteractive; apt-get install -y -q slapd ldap-utils >/dev/null || { apt-get update -q >/dev/null && apt-get install -y -q slapd ldap-utils >/dev/null; }; }
ldapdir=/var/lib/backend-ldap
if ! ldapsearch -x -H ldap://127.0.0.1:3389 -b '' -s base >/dev/null 2>&1; then
  mkdir -p $ldapdir/db
  cat > $ldapdir/slapd.conf <<EOF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/nis.schema
include /etc/ldap/schema/inetorgperson.schema
modulepath /usr/lib/ldap
moduleload back_mdb
moduleload sssvlv
pidfile $ldapdir/slapd.pid
database mdb
suffix "dc=backend,dc=local"
rootdn "cn=admin,dc=backend,dc=local"
rootpw backend
directory $ldapdir/db
overlay sssvlv
EOF
  slapd -f $ldapdir/slapd.conf -h ldap://127.0.0.1:3389/
  for i in $(seq 30); do ldapsearch -x -H ldap://127.0.0.1:3389 -b '' -s base >/dev/null 2>&1 && break; sleep 1; done
fi
if ! ldapsearch -x -H ldap://127.0.0.1:3389 -b dc=backend,dc=local -s base >/dev/null 2>&1; then
  person() { printf 'dn: uid=%s,ou=people,dc=backend,dc=local\nobjectClass: inetOrgPerson\nuid: %s\ncn: %s %s\ngivenName: %s\nsn: %s\nmail: %s@backend.local\nuserPassword: secret\n\n' "$1" "$1" "$2" "$3" "$2" "$3" "$1"; }
  { printf 'dn: dc=backend,dc=local\nobjectClass: dcObject\nobjectClass: organization\ndc: backend\no: backend\n\n'
    printf 'dn: ou=people,dc=backend,dc=local\nobjectClass: organizationalUnit\nou: people\n\n'
    printf 'dn: ou=groups,dc=backend,dc=local\nobjectClass: organizationalUnit\nou: groups\n\n'
    person anna Anna Ivanova; person boris Boris Petrov; person vera Vera Smirnova
    printf 'dn: cn=staff,ou=groups,dc=backend,dc=local\nobjectClass: groupOfNames\ncn: staff\nmember: uid=anna,ou=people,dc=backend,dc=local\nmember: uid=boris,ou=people,dc=backend,dc=local\n'
  } | ldapadd -x -H ldap://127.0.0.1:3389 -D cn=admin,dc=backend,dc=local -w backend >/dev/null
fi
# The import identifies a directory user by uidNumber: each person is also a posixAccount (added
# where an earlier run left it out)
n=10000
for u in anna boris vera; do
  n=$((n + 1))
  [ -n "$(ldapsearch -x -LLL -H ldap://127.0.0.1:3389 -b uid=$u,ou=people,dc=backend,dc=local '(objectClass=posixAccount)' dn)" ] ||
    printf 'dn: uid=%s,ou=people,dc=backend,dc=local\nchangetype: modify\nadd: objectClass\nobjectClass: posixAccount\n-\nadd: uidNumber\nuidNumber: %s\n-\nadd: gidNumber\ngidNumber: 10000\n-\nadd: homeDirectory\nhomeDirectory: /home/%s\n' $u $n $u |
    ldapmodify -x -H ldap://127.0.0.1:3389 -D cn=admin,dc=backend,dc=local -w backend >/dev/null
done

# The certificate of the SMTP sink (stubs/SmtpSink) on 127.0.0.1, trusted by this machine: the
# mail handlers send over STARTTLS.
smtpdir=/var/lib/backend-smtp
if [ ! -f $smtpdir/smtp.pfx ]; then
  mkdir -p $smtpdir
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 -addext 'subjectAltName=IP:127.0.0.1,DNS:localhost' \
    -keyout $smtpdir/smtp.key -out $smtpdir/smtp.crt 2>/dev/null
  openssl pkcs12 -export -in $smtpdir/smtp.crt -inkey $smtpdir/smtp.key -out $smtpdir/smtp.pfx -passout pass:
  cp $smtpdir/smtp.crt /usr/local/share/ca-certificates/backend-smtp.crt && update-ca-certificates >/dev/null 2>&1
fi

# Dovecot IMAP on 127.0.0.1:143 (mail): a mailbox is an account of this host, signed in with its
# name or with an address whose local part is the name; mailbox "mailtest", password "mailtest-secret"
if ! command -v dovecot >/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y -q dovecot-imapd >/dev/null || { apt-get update -q >/dev/null && apt-get install -y -q dovecot-imapd >/dev/null; }
fi
[ -s /etc/dovecot/private/dovecot.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 3650 \
  -keyout /etc/dovecot/private/dovecot.key -out /etc/dovecot/private/dovecot.pem >/dev/null 2>&1
cat > /etc/dovecot/conf.d/99-backend.conf <<'EOF'
listen = 127.0.0.1
auth_mechanisms = plain login
auth_username_format = %Ln
mail_location = maildir:~/Maildir
namespace inbox {
  mailbox Drafts {
    auto = subscribe
  }
  mailbox Sent {
    auto = subscribe
  }
  mailbox Trash {
    auto = subscribe
  }
}
EOF
id -u mailtest >/dev/null 2>&1 || useradd -m mailtest
echo 'mailtest:mailtest-secret' | chpasswd
if doveadm service status >/dev/null 2>&1; then doveadm reload; else dovecot; fi
for i in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null && break; sleep 1; done
# A virtual host of its own for tests that read the bus, so that programs running beside them
# (a processing host) do not take their messages
rabbitmqctl -q list_vhosts | grep -qx tests ||
  { rabbitmqctl -q add_vhost tests && rabbitmqctl -q set_permissions -p tests guest '.*' '.*' '.*'; }
echo "setup: PostgreSQL and RabbitMQ are running on 127.0.0.1"
