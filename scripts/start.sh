#!/usr/bin/env bash
# Starts MariaDB (own data folder), the databases and the demo shop, the outside-services stand-in, maildev,
# Azurite's blob service, fastcgi-mono-server4 and nginx: http://127.0.0.1:8080/StoryboardAPI/api/{controller}/{action}.
# What is already running is not started twice; the demo shop's data is laid anew on each call.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN="$ROOT/.run"
mkdir -p "$RUN"
cd "$ROOT"   # the site's relative paths (Web.config localUI_path, report_path, dynamicdbpath) start here
export MONO_IOMAP=all

running() { [ -f "$RUN/$1.pid" ] && kill -0 "$(cat "$RUN/$1.pid")" 2>/dev/null; }
wait_for() { for _ in $(seq 1 "$2"); do if eval "$1" >/dev/null 2>&1; then return 0; fi; sleep 1; done; echo "not ready: $1" >&2; return 1; }

# Build the site and the stand-in.
dotnet build "$ROOT/src/StoryboardAPI.csproj" -nologo -v q
dotnet build "$ROOT/stubs/OutsideServices/OutsideServices.csproj" -nologo -v q

# MariaDB
DATA="$RUN/mysql"
SOCK="$RUN/mysql.sock"
if ! running mariadb; then
  if [ ! -d "$DATA/mysql" ]; then
    mkdir -p "$DATA"; chown -R mysql:mysql "$DATA"
    mariadb-install-db --user=mysql --datadir="$DATA" --lower-case-table-names=1 --auth-root-authentication-method=socket >"$RUN/mariadb-install.log" 2>&1
  fi
  chown mysql:mysql "$RUN"
  nohup mariadbd --user=mysql --datadir="$DATA" --socket="$SOCK" --port=3306 --bind-address=127.0.0.1 \
    --lower-case-table-names=1 --pid-file="$RUN/mariadb.pid" >"$RUN/mariadb.log" 2>&1 &
  wait_for "mariadb --socket='$SOCK' -uroot -e 'select 1'" 60
fi
SQL() { mariadb --socket="$SOCK" -uroot "$@"; }

# Databases, and the demo shops built from the onboarding SQL files, each with its rows from db/<shop>.sql.
SQL < "$ROOT/db/databases.sql"
SQL < "$ROOT/db/storyboard_sp.sql"
for SHOP in demo demo2; do
  SQL -e "DROP DATABASE IF EXISTS $SHOP; CREATE DATABASE $SHOP;"
  sed "s/CREATE TABLE /CREATE TABLE \`$SHOP\`./" "$ROOT"/db/WOS/*DeTaWo_Tables.sql | SQL
  sed "s/INSERT INTO /INSERT INTO \`$SHOP\`./" "$ROOT"/db/WOS/MetaData/*.sql | SQL
  SQL "$SHOP" < "$ROOT/db/$SHOP.sql"
done

# Outside services stand-in
if ! running outside; then
  nohup dotnet "$ROOT/stubs/OutsideServices/bin/Debug/net10.0/OutsideServices.dll" >"$RUN/outside.log" 2>&1 &
  echo $! >"$RUN/outside.pid"
fi
wait_for "curl -sf http://127.0.0.1:9100/health" 60

# Mail stand-in: maildev, SMTP on 127.0.0.1:1025, what arrived at GET http://127.0.0.1:1080/api/email.
# Mail sent with EnableSsl (STARTTLS) reaches it as localhost: its certificate comes from a local CA that Mono trusts for
# this user (made once per .run, its name unique so that each CA gets its own entry in the store), and Mono's SmtpClient speaks only TLS 1.0, which node allows at security level 0.
TLS="$RUN/mail-tls"
if [ ! -f "$TLS/localhost.pem" ]; then
  mkdir -p "$TLS"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=StoryboardAPI local mail CA $(date +%s%N)" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,keyCertSign,cRLSign" -keyout "$TLS/ca.key" -out "$TLS/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$TLS/localhost.key" -out "$TLS/localhost.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' >"$TLS/ext.cnf"
  openssl x509 -req -in "$TLS/localhost.csr" -CA "$TLS/ca.pem" -CAkey "$TLS/ca.key" -CAcreateserial -days 3650 -sha256 \
    -extfile "$TLS/ext.cnf" -out "$TLS/localhost.pem" 2>/dev/null
  cert-sync --user "$TLS/ca.pem" >/dev/null
fi
if ! running maildev; then
  rm -rf "$RUN/maildev"   # maildev would list again the mails an earlier run left in its folder
  NODE_OPTIONS="--tls-cipher-list=DEFAULT:@SECLEVEL=0" nohup "$ROOT/stubs/node_modules/.bin/maildev" --ip 127.0.0.1 --web-ip 127.0.0.1 \
    --incoming-cert "$TLS/localhost.pem" --incoming-key "$TLS/localhost.key" --mail-directory "$RUN/maildev" >"$RUN/maildev.log" 2>&1 &
  echo $! >"$RUN/maildev.pid"
fi
wait_for "curl -sf http://127.0.0.1:1080/api/email" 60

# Blob storage stand-in: Azurite's blob service on 127.0.0.1:10000 (account devstoreaccount1), kept in .run/azurite
if ! running azurite; then
  nohup "$ROOT/stubs/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --location "$RUN/azurite" --silent >"$RUN/azurite.log" 2>&1 &
  echo $! >"$RUN/azurite.pid"
fi
wait_for "curl -s -o /dev/null http://127.0.0.1:10000/devstoreaccount1?comp=list" 60

# ASP.NET under fastcgi-mono-server4
if ! running fastcgi; then
  nohup fastcgi-mono-server4 /applications=/StoryboardAPI:"$ROOT/src" /socket=tcp:127.0.0.1:9000 >"$RUN/fastcgi.log" 2>&1 &
  echo $! >"$RUN/fastcgi.pid"
fi

# nginx
if ! running nginx; then
  cat >"$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log $RUN/nginx-access.log;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:8080;
    underscores_in_headers on;
    root $ROOT/src;
    location /StoryboardAPI/ {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:9000;
      fastcgi_read_timeout 300;
    }
  }
}
CONF
  nginx -c "$RUN/nginx.conf" -p "$RUN"
fi
wait_for "curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/StoryboardAPI/api/RazorPay/none | grep -qv '^50[24]$'" 120
echo "StoryboardAPI is at http://127.0.0.1:8080/StoryboardAPI/"
