#!/bin/bash
# Local stand-in servers for the tests and runs, not part of the product (see the README):
# the CRL and CA-issuer web server (python3 http.server on OUTDIR/www, port 18080), the OCSP
# responder of the test CA (openssl ocsp, port 18081) and the time-stamp authority stand-in
# (stubs/TsaServer under mono, port 18082), on 127.0.0.1 (openssl 3.0's responder takes only a port and
# listens on every address; the certificates name 127.0.0.1). OUTDIR is made by make-test-env.sh.
# Usage: servers.sh start|stop OUTDIR   (pid and log files go into OUTDIR)
set -e
CMD=${1:?usage: servers.sh start|stop OUTDIR}
OUT=$(cd "${2:?usage: servers.sh start|stop OUTDIR}" && pwd)
HERE=$(cd "$(dirname "$0")" && pwd)
TSA_PROJ=$HERE/../TsaServer/TsaServer.csproj
TSA_EXE=${TSA_EXE:-$HERE/../TsaServer/bin/Debug/net48/TsaServer.exe}

stop() { # name
  if [ -f "$OUT/$1.pid" ]; then
    local pid=$(cat "$OUT/$1.pid")
    kill "$pid" 2>/dev/null || true
    for i in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    rm -f "$OUT/$1.pid"
  fi
}

wait_for() { # name, line of its log that tells it listens (no probe: openssl ocsp spins after a connection without a request)
  for i in $(seq 1 300); do
    grep -q "$2" "$OUT/$1.log" 2>/dev/null && return 0
    kill -0 "$(cat "$OUT/$1.pid")" 2>/dev/null || break
    sleep 0.1
  done
  echo "$1 did not start:" >&2; cat "$OUT/$1.log" >&2
  return 1
}

case "$CMD" in
  start)
    [ -f "$TSA_EXE" ] || dotnet build "$TSA_PROJ" >/dev/null
    python3 -u -m http.server 18080 --bind 127.0.0.1 -d "$OUT/www" >"$OUT/http.log" 2>&1 &
    echo $! >"$OUT/http.pid"
    (cd "$OUT" && exec openssl ocsp -port 18081 -index index.txt -CA ca.crt -rsigner ca.crt -rkey ca.key \
      -ignore_err -ndays 1) >"$OUT/ocsp.log" 2>&1 &
    echo $! >"$OUT/ocsp.pid"
    mono "$TSA_EXE" 18082 >"$OUT/tsa.log" 2>&1 &
    echo $! >"$OUT/tsa.pid"
    wait_for http "Serving HTTP" && wait_for ocsp "waiting for OCSP" && wait_for tsa "TSA listening" ||
      { stop http; stop ocsp; stop tsa; exit 1; }
    ;;
  stop)
    stop http; stop ocsp; stop tsa
    ;;
  *)
    echo "usage: servers.sh start|stop OUTDIR" >&2; exit 2
    ;;
esac
