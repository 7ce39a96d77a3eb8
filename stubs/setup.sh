#!/bin/sh
# Makes the stand-in server reachable where the connectors look for their services:
# a self-signed certificate for localhost and the fixed API host names, trusted by the
# system and by Mono, and those names mapped to 127.0.0.1. Run as root, once per machine.
set -e
HOSTS="localhost profitweb.afasonline.nl start.exactonline.nl api.online.unit4.nl sandbox.api.online.unit4.nl api.carerix.com api.pipelinedeals.com api2.redtailtechnology.com ws-eu1.brightpearl.com ws-use.brightpearl.com app.teamleader.eu api.perfectview.nl"
DIR="$(cd "$(dirname "$0")" && pwd)/webapis/cert"
mkdir -p "$DIR"
if [ ! -f "$DIR/server.pem" ]; then
  SAN=$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done)IP:127.0.0.1
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Back end stand-in $(date +%s)" \
    -addext "subjectAltName=$SAN" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$DIR/key.pem" -out "$DIR/cert.pem" 2>/dev/null
  cat "$DIR/cert.pem" "$DIR/key.pem" > "$DIR/server.pem"
fi
cp "$DIR/cert.pem" /usr/local/share/ca-certificates/backend-stub.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true
for h in $HOSTS; do
  [ "$h" = localhost ] || grep -q " $h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
