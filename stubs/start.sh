#!/bin/bash
# Starts, on this machine, what the service talks to: PostgreSQL with both databases (db/setup.sh),
# the SQL Server stand-in (TDS on 127.0.0.1:1433), the bank API stand-in (127.0.0.1:8085) and the
# SMTP stand-in (127.0.0.1:2525, STARTTLS with a certificate that Mono is told to trust).
#   bash stubs/start.sh           start them (stopping any earlier ones)
#   bash stubs/start.sh stop      stop them
#   bash stubs/start.sh service   start them, then run the service under mono-service in the foreground
# Run as root from anywhere; logs and the stand-ins' files go to stubs/run/.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/stubs/run
mkdir -p "$run"

stop() {
  for pidfile in "$run"/*.pid; do
    [ -e "$pidfile" ] || continue
    pid=$(cat "$pidfile")
    kill "$pid" 2>/dev/null || true
    while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
    rm -f "$pidfile"
  done
}

wait_port() {
  for _ in $(seq 120); do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.5
  done
  echo "nothing listens on 127.0.0.1:$1; see $run/*.log" >&2
  return 1
}

start() {
  stop
  bash "$root/db/setup.sh"
  for name in SqlServer BankApi Smtp; do
    dotnet build -nologo -v q -c Release "$root/stubs/$name" -o "$run/$name" >/dev/null
  done
  cd "$run"
  nohup dotnet SqlServer/SqlServerStandIn.dll --port 1433 --pg "Host=127.0.0.1;Port=5432" > sqlserver.log 2>&1 &
  echo $! > sqlserver.pid
  nohup dotnet BankApi/BankApiStandIn.dll --port 8085 --settings "$root/stubs/BankApi/settings.json" > bankapi.log 2>&1 &
  echo $! > bankapi.pid
  rm -rf outbox
  nohup dotnet Smtp/SmtpStandIn.dll --port 2525 --outbox "$run/outbox" --cert "$run/smtp-cert.pem" > smtp.log 2>&1 &
  echo $! > smtp.pid
  wait_port 1433
  wait_port 8085
  wait_port 2525
  cert-sync --user "$run/smtp-cert.pem" >/dev/null
}

case "${1:-start}" in
  stop) stop ;;
  start) start ;;
  service)
    start
    dotnet build -nologo -v q "$root/src" >/dev/null
    cd "$root/src/bin/Debug"
    # mono-service.exe beside the service, so that Application.StartupPath is the service's folder
    cp /usr/lib/mono/4.5/mono-service.exe .
    trap stop EXIT
    MONO_IOMAP=all mono mono-service.exe -l:"$run/elriDor.lock" elriDor.exe
    ;;
  *) echo "usage: $0 [start|stop|service]" >&2; exit 2 ;;
esac
