#!/usr/bin/env bash
# Starts the QUAVAVAN.Podpis server stand-in (Program.cs). Once, it makes a local CA and a certificate for localhost
# and podpis.test with openssl in PODPIS_STANDIN_HOME; each time, it tells Mono to trust that CA (cert-sync --user).
# Settings: PODPIS_PORT (8443), PODPIS_STANDIN_HOME (~/.quavavan-podpis-standin), PODPIS_LATEST (unset).
set -euo pipefail
project="$(dirname "$(readlink -f "$0")")"
home="${PODPIS_STANDIN_HOME:-$HOME/.quavavan-podpis-standin}"
mkdir -p "$home"
cd "$home"
if [ ! -f server.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/CN=QUAVAVAN.Podpis test CA" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=localhost" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,DNS:podpis.test\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out server.pem -days 3650 -extfile server.ext 2>/dev/null
fi
cert-sync --quiet --user ca.pem
export PODPIS_CERT="$home/server.pem" PODPIS_KEY="$home/server.key"
exec dotnet run --project "$project" --no-launch-profile
