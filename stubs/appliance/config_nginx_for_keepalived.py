#!/usr/bin/env python3
# Stand-in for the MiveRel appliance script /opt/miverel/miverel-mgmt-scripts/config_nginx_for_keepalived.py:
#   config_nginx_for_keepalived.py -a VIRTUAL_IP
#       writes the nginx site serving the plugin on the virtual IP (HTTPS with the plugin cluster
#       certificate, proxied to the plugin REST on localhost:5001);
#   config_nginx_for_keepalived.py -d 1
#       removes it. Either way a running nginx (the appliance web front, see start.sh) reloads it.
import argparse
import ipaddress
import os
import subprocess
import sys

CONF = "/etc/nginx/conf.d/miverel-plugin-keepalived.conf"
PLUGIN_CERT = "/etc/ssl/certs/miverel/san_and_nas_web_server_plugin.crt"
PLUGIN_KEY = "/etc/ssl/private/san_and_nas_web_server_plugin.key"


def main():
    ap = argparse.ArgumentParser(prog="config_nginx_for_keepalived.py")
    ap.add_argument("-d", type=int, default=0, help="1: remove the configuration")
    ap.add_argument("-a", help="virtual IP address")
    args = ap.parse_args()

    if args.d == 1:
        if os.path.exists(CONF):
            os.remove(CONF)
            print(f"removed {CONF}")
        else:
            print(f"no {CONF} to remove")
        return reload()

    if args.a is None:
        ap.error("missing -a")
    try:
        vip = ipaddress.IPv4Address(args.a)
    except ValueError:
        ap.error(f"invalid IPv4 address '{args.a}'")

    conf = f"""# written by config_nginx_for_keepalived.py (MiveRel plugin cluster)
server {{
    listen {vip}:443 ssl;
    ssl_certificate {PLUGIN_CERT};
    ssl_certificate_key {PLUGIN_KEY};
    ssl_verify_client optional_no_ca;

    location /plugin/api/ {{
        proxy_pass http://127.0.0.1:5001/api/;
        proxy_set_header X-Forwarded-For $remote_addr;
        proxy_set_header X-SSL-Cert-Fingerprint $ssl_client_fingerprint;
    }}
    location / {{
        proxy_pass http://127.0.0.1:5001/;
    }}
}}
"""
    os.makedirs(os.path.dirname(CONF), exist_ok=True)
    with open(CONF, "w") as f:
        f.write(conf)
    print(f"written {CONF} [vip:{vip}]")
    return reload()


def reload():
    if os.path.exists("/run/nginx.pid"):
        return subprocess.call(["nginx", "-s", "reload"])
    return 0


if __name__ == "__main__":
    sys.exit(main())
