#!/usr/bin/env bash
# ./run.sh test  builds, starts the SQL Server stand-in and the service in its host, runs the tests and stops them again.
# ./run.sh start builds and serves http://127.0.0.1:8080/Service.asmx until stopped (Ctrl-C).
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-complete mono-fastcgi-server4 nginx-light"
dpkg -s $packages > /dev/null 2>&1 || { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $packages; }
dotnet build src/MyService.csproj -nologo -v q
dotnet build stubs/SqlServer -nologo -v q
mkdir -p .run
trap 'kill $(jobs -p) 2> /dev/null; wait' EXIT
dotnet stubs/SqlServer/bin/SqlServer.dll .run/database.sqlite sql/schema.sql stubs/SqlServer/erp.sql &
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > .run/host.log 2>&1 &
nginx -p "$PWD/" -c conf/nginx.conf &
for i in $(seq 60); do
  curl -sf -o /dev/null http://127.0.0.1:8080/Service.asmx && break
  sleep 1
done
case "${1:-}" in
  test) dotnet test tests -nologo ;;
  start) echo "Serving http://127.0.0.1:8080/Service.asmx; Ctrl-C stops it."; wait ;;
  *) echo "usage: ./run.sh test|start"; exit 2 ;;
esac
