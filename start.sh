#!/usr/bin/env bash
# Builds (incrementally), starts the DigitalId web service stand-in and trusts its root for .NET and mono
# (update-ca-certificates, as root), then runs DigitalIdUpdater.exe under mono with DigitalIdUpdater.ini beside it.
# "./start.sh service" starts the stand-in alone and keeps it running.
set -eu
cd "$(dirname "$0")"
dotnet build DigitalId.slnx -nologo -v q
data=$PWD/stubs/DigitalIdWebService/data
dotnet stubs/DigitalIdWebService/bin/Debug/net10.0/DigitalIdWebService.dll --DataFolder="$data" &
service=$!
trap 'kill $service 2>/dev/null' EXIT
until [ -f "$data/root.pem" ] && (exec 3<>/dev/tcp/127.0.0.1/5443) 2>/dev/null; do sleep 1; done
cp "$data/root.pem" /usr/local/share/ca-certificates/DigitalIdWebService.crt
update-ca-certificates >/dev/null
echo "DigitalId web service stand-in listening on https://localhost:5443"
if [ "${1:-}" = service ]; then wait $service; exit; fi
cd DigitalIdUpdater/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then mono DigitalIdUpdater.exe; else xvfb-run -a mono DigitalIdUpdater.exe; fi
