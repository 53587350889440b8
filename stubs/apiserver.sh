#!/usr/bin/env bash
# Starts or stops the stand-in for the DravaVia server (stubs/ApiServer) on 127.0.0.1:443 as
# www.api-server.example, so that the client's code runs unchanged against it.
#   stubs/apiserver.sh start [--user NAME --password PW --addons ID,ID --ping SECONDS]   |   stubs/apiserver.sh stop
# Its files (certificate, request log requests.log, uploads, pid) are kept in $APISERVER_DATA.
# The add-on it knows by default is the example's (examples/ExampleAddon).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=${APISERVER_DATA:-/tmp/dravavia-apiserver}
name=www.api-server.example

case "${1:-}" in
  start)
    shift
    "$0" stop
    mkdir -p "$data"
    dotnet build "$here/ApiServer" -c Release -o "$data/bin" -v q -nologo >/dev/null
    [ -f "$data/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$name" \
      -addext "subjectAltName=DNS:$name" -keyout "$data/key.pem" -out "$data/cert.pem" 2>/dev/null
    # the system trusts it (Mono's store follows update-ca-certificates); an earlier certificate of
    # this name goes first, since Mono's store would drop the new one with it (same file name)
    trusted=/usr/local/share/ca-certificates/dravavia-api-server.crt
    if ! cmp -s "$data/cert.pem" "$trusted"; then
      [ -f "$trusted" ] && { rm "$trusted"; update-ca-certificates >/dev/null 2>&1; }
      cp "$data/cert.pem" "$trusted"; update-ca-certificates >/dev/null 2>&1
    fi
    grep -q " $name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
    nohup dotnet "$data/bin/ApiServer.dll" --cert "$data/cert.pem" --key "$data/key.pem" --data "$data" \
      --user demo --password secret --addons 5d0f3c2a-7b1e-4c8d-9a6f-2e4b8c1d0a57 "$@" > "$data/server.out" 2>&1 &
    echo $! > "$data/pid"
    for _ in $(seq 1 60); do
      curl -sf "https://$name/" >/dev/null && { echo "api server stand-in started (pid $(cat "$data/pid"), log $data/requests.log)"; exit 0; }
      sleep 0.5
    done
    cat "$data/server.out" >&2; exit 1 ;;
  stop)
    [ -f "$data/pid" ] && kill "$(cat "$data/pid")" 2>/dev/null || true
    rm -f "$data/pid" ;;
  *)
    echo "usage: $0 start [--user NAME --password PW --addons ID,ID --ping SECONDS] | stop" >&2; exit 2 ;;
esac
