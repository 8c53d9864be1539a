#!/usr/bin/env bash
# Starts (start) or stops (stop) the tests' DICOM peers on 127.0.0.1, with runtime files under
# bin/peers: 11112 storescp (echo), 11113 storescp over TLS, 11114 wlmscpfs (worklist),
# 11115 dcmqrscp (study root query), 11116 the Node SCP of peers/scp.js (MPPS, storage commitment).
set -u
cd "$(dirname "$0")"
run=$PWD/bin/peers

wait_port() {
  for _ in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.1
  done
  echo "peer on port $1 did not start" >&2
  return 1
}

stop_peers() {
  [ -f "$run/pids" ] && while read -r pid; do kill "$pid" 2>/dev/null; done <"$run/pids"
  rm -f "$run/pids"
}

spawn() {
  "$@" >>"$run/peers.log" 2>&1 &
  echo $! >>"$run/pids"
}

case "${1:-}" in
  start)
    stop_peers
    rm -rf "$run" && mkdir -p "$run"/{store,wl/WLSCP,qr/db,node,tmp} || exit 1
    cd "$run" || exit 1
    for who in server client; do
      openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=dicomcommon-test-$who" \
        -keyout $who.key -out $who.pem 2>/dev/null || exit 1
    done
    openssl pkcs12 -export -in client.pem -inkey client.key -out client.pfx -passout pass: \
      -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 || exit 1
    touch wl/WLSCP/lockfile
    for f in ../../data/wl*.dump; do dump2dcm -q "$f" "wl/WLSCP/$(basename "$f" .dump).wl" || exit 1; done
    for f in ../../data/study*.dump; do dump2dcm -q "$f" "tmp/$(basename "$f" .dump).dcm" || exit 1; done
    printf '%s\n' 'NetworkTCPPort = 11115' 'MaxPDUSize = 16384' 'MaxAssociations = 16' \
      'HostTable BEGIN' 'HostTable END' 'VendorTable BEGIN' 'VendorTable END' \
      'AETable BEGIN' "QRSCP $run/qr/db RW (10, 64mb) ANY" 'AETable END' >qr/dcmqrscp.cfg
    cd ../..
    spawn storescp -aet ECHOSCP -od "$run/store" 11112
    spawn storescp -aet TLSSCP -od "$run/store" +tls "$run/server.key" "$run/server.pem" \
      --require-peer-cert +cf "$run/client.pem" 11113
    spawn wlmscpfs -dfp "$run/wl" 11114
    spawn dcmqrscp -c "$run/qr/dcmqrscp.cfg" 11115
    spawn node peers/scp.js 11116 "$run/node"
    for port in 11112 11113 11114 11115 11116; do wait_port $port || exit 1; done
    storescu -aec QRSCP 127.0.0.1 11115 "$run"/tmp/*.dcm || exit 1
    ;;
  stop)
    stop_peers
    ;;
esac
