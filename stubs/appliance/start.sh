#!/usr/bin/env bash
# Installs and starts the stand-in for the MiveRel storage appliance (needs root):
#   start.sh        install the scripts and files (idempotent), start the console service (:8100)
#                   and the licence manager (:8200) unless something already listens there, and the web front (nginx)
#   start.sh stop   stop the services this script started
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN_DIR=/tmp/miverel-appliance-standin

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

stop_one() { # name
    local pidfile="$RUN_DIR/$1.pid" pid
    [[ -f "$pidfile" ]] || { echo "$1: not started by start.sh"; return 0; }
    pid="$(cat "$pidfile")"
    if kill -0 "$pid" 2>/dev/null && grep -q "$HERE/$1.py" "/proc/$pid/cmdline" 2>/dev/null; then
        kill "$pid" && echo "$1: stopped (pid $pid)"
    else
        echo "$1: not running"
    fi
    rm -f "$pidfile"
}

start_one() { # name port
    local name="$1" port="$2" pid
    if listening "$port"; then
        echo "$name: already listening on 127.0.0.1:$port, not started"
        return 0
    fi
    nohup python3 "$HERE/$name.py" --port "$port" >"$RUN_DIR/$name.log" 2>&1 &
    pid=$!
    echo "$pid" >"$RUN_DIR/$name.pid"
    for _ in $(seq 50); do
        listening "$port" && { echo "$name: started (pid $pid) on http://localhost:$port, log $RUN_DIR/$name.log"; return 0; }
        kill -0 "$pid" 2>/dev/null || break
        sleep 0.1
    done
    echo "$name: failed to start, log $RUN_DIR/$name.log:" >&2
    tail -n 20 "$RUN_DIR/$name.log" >&2
    return 1
}

[[ $EUID -eq 0 ]] || { echo "start.sh needs root" >&2; exit 1; }
mkdir -p "$RUN_DIR"

if [[ "${1:-}" == "stop" ]]; then
    stop_one console_service
    stop_one license_manager
    exit 0
fi

command -v python3 >/dev/null || { echo "python3 is required" >&2; exit 1; }
if ! python3 -c 'import cryptography' 2>/dev/null; then
    echo "installing python3-cryptography"
    apt-get update >/dev/null
    DEBIAN_FRONTEND=noninteractive apt-get install -y python3-cryptography >/dev/null
fi

# scripts the service runs
install -D -m 0755 "$HERE/get_mgmt_ip" /usr/local/bin/get_mgmt_ip
install -D -m 0755 "$HERE/generate_http_cert.py" /opt/miverel/miverel-network-tools/generate_http_cert.py
install -D -m 0755 "$HERE/config_keepalived.py" /opt/miverel/miverel-mgmt-scripts/config_keepalived.py
install -D -m 0755 "$HERE/config_nginx_for_keepalived.py" /opt/miverel/miverel-mgmt-scripts/config_nginx_for_keepalived.py
install -D -m 0644 "$HERE/appliance.conf" /etc/miverel/appliance.conf
echo "installed: /usr/local/bin/get_mgmt_ip, /opt/miverel/miverel-network-tools/generate_http_cert.py," \
     "/opt/miverel/miverel-mgmt-scripts/config_keepalived.py, config_nginx_for_keepalived.py, /etc/miverel/appliance.conf"

# files: machine id (no trailing newline: ApplianceUtils.GetApplianceUid reads the file as is)
if [[ ! -s /etc/miverel/machine.uuid ]]; then
    python3 -c 'import uuid; print(uuid.uuid4(), end="")' >/etc/miverel/machine.uuid
    echo "created /etc/miverel/machine.uuid"
fi
echo "machine uuid: $(cat /etc/miverel/machine.uuid)"

# web console certificate (signed by the web console CA that this machine trusts), as PluginCertificateStore reads it
if [[ ! -s /etc/ssl/certs/miverel/san_and_nas_web_server.crt || ! -s /etc/ssl/private/san_and_nas_web_server.key ||
      ! -s /usr/local/share/ca-certificates/miverel_ca.crt ]]; then
    /opt/miverel/miverel-network-tools/generate_http_cert.py web -defaults_file "$HERE/../../src/MiveRel.vCenterPlugin.Common/generate_plugin_certificate.conf"
fi
update-ca-certificates >/dev/null 2>&1
echo "web console certificate: /etc/ssl/certs/miverel/san_and_nas_web_server.crt, CAs in /usr/local/share/ca-certificates trusted"

start_one console_service 8100
start_one license_manager 8200

# web front: nginx on the management address (nginx-appliance.conf) and the plugin virtual IP (config_nginx_for_keepalived.py)
command -v nginx >/dev/null || { apt-get update >/dev/null; DEBIAN_FRONTEND=noninteractive apt-get install -y nginx-light >/dev/null; }
install -D -m 0644 "$HERE/nginx-appliance.conf" /etc/nginx/conf.d/miverel-appliance.conf
if [[ -s /run/nginx.pid ]] && kill -0 "$(cat /run/nginx.pid)" 2>/dev/null; then nginx -s reload; else nginx; fi
echo "nginx: web front on https://127.0.0.1:443 (/vcenter/setup/, /vcenter/plugin/api/)"
