#!/usr/bin/env python3
# Stand-in for the MiveRel appliance script /opt/miverel/miverel-mgmt-scripts/config_keepalived.py:
#   config_keepalived.py -m MASK -i IFACE -a VIRTUAL_IP -s MASTER|BACKUP -id ROUTER_ID
#       writes the keepalived VRRP configuration for the plugin's virtual IP;
#   config_keepalived.py -d 1
#       removes it. (Only the file: no keepalived daemon runs here.)
import argparse
import ipaddress
import os
import re
import sys

CONF = "/etc/keepalived/keepalived.conf"


def main():
    ap = argparse.ArgumentParser(prog="config_keepalived.py")
    ap.add_argument("-d", type=int, default=0, help="1: remove the configuration")
    ap.add_argument("-m", type=int, help="network mask length")
    ap.add_argument("-i", help="network interface")
    ap.add_argument("-a", help="virtual IP address")
    ap.add_argument("-s", choices=["MASTER", "BACKUP"])
    ap.add_argument("-id", type=int, help="virtual router id")
    args = ap.parse_args()

    if args.d == 1:
        if os.path.exists(CONF):
            os.remove(CONF)
            print(f"removed {CONF}")
        else:
            print(f"no {CONF} to remove")
        return 0

    missing = [o for o, v in (("-m", args.m), ("-i", args.i), ("-a", args.a), ("-s", args.s), ("-id", args.id))
               if v is None]
    if missing:
        ap.error("missing " + ", ".join(missing))
    try:
        vip = ipaddress.IPv4Address(args.a)
    except ValueError:
        ap.error(f"invalid IPv4 address '{args.a}'")
    if not 0 <= args.m <= 32:
        ap.error(f"invalid mask '{args.m}'")
    if not 0 <= args.id <= 255:
        ap.error(f"invalid router id '{args.id}'")
    if not re.fullmatch(r"[A-Za-z0-9._:-]+", args.i):
        ap.error(f"invalid interface '{args.i}'")

    conf = f"""# written by config_keepalived.py (MiveRel plugin cluster)
vrrp_instance MIVEREL_PLUGIN {{
    state {args.s}
    interface {args.i}
    virtual_router_id {args.id}
    priority {150 if args.s == "MASTER" else 100}
    advert_int 1
    virtual_ipaddress {{
        {vip}/{args.m} dev {args.i}
    }}
}}
"""
    os.makedirs(os.path.dirname(CONF), exist_ok=True)
    with open(CONF, "w") as f:
        f.write(conf)
    print(f"written {CONF} [state:{args.s}, interface:{args.i}, vip:{vip}/{args.m}, router_id:{args.id}]")
    return 0


if __name__ == "__main__":
    sys.exit(main())
