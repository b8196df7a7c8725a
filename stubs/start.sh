#!/usr/bin/env bash
# Installs and starts every stand-in the service needs (root): the MiveRel appliance (appliance/start.sh: console
# service :8100, licence manager :8200, scripts and files) and vCenter Server (vcenter/: https://127.0.0.2:443), whose
# certificate this machine then trusts (update-ca-certificates), as the service checks vCenter's certificate.
#   start.sh        start what is not running yet
#   start.sh stop   stop them
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN_DIR=/tmp/miverel-vcenter-standin
mkdir -p "$RUN_DIR"

listening() { (exec 3<>"/dev/tcp/127.0.0.2/443") 2>/dev/null; }

if [[ "${1:-}" == stop ]]; then
    bash "$HERE/appliance/start.sh" stop
    if [[ -f "$RUN_DIR/vcenter.pid" ]]; then
        kill "$(cat "$RUN_DIR/vcenter.pid")" 2>/dev/null && echo "vcenter: stopped" || echo "vcenter: not running"
        rm -f "$RUN_DIR/vcenter.pid"
    fi
    exit 0
fi

bash "$HERE/appliance/start.sh"

if listening; then
    echo "vcenter: already listening on https://127.0.0.2:443, not started"
    exit 0
fi
dotnet build "$HERE/vcenter/VCenterStandIn.csproj" -nologo -v q -o "$RUN_DIR/bin" >"$RUN_DIR/build.log" 2>&1 ||
    { tail -n 20 "$RUN_DIR/build.log" >&2; exit 1; }
nohup dotnet "$RUN_DIR/bin/VCenterStandIn.dll" >"$RUN_DIR/vcenter.log" 2>&1 &
echo $! >"$RUN_DIR/vcenter.pid"
for _ in $(seq 100); do
    listening && { update-ca-certificates >/dev/null; echo "vcenter: started (pid $(cat "$RUN_DIR/vcenter.pid")) on https://127.0.0.2:443, log $RUN_DIR/vcenter.log"; exit 0; }
    sleep 0.2
done
echo "vcenter: failed to start, log $RUN_DIR/vcenter.log:" >&2
tail -n 20 "$RUN_DIR/vcenter.log" >&2
exit 1
