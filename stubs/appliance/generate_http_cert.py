#!/usr/bin/env python3
# Stand-in for the MiveRel appliance script /opt/miverel/miverel-network-tools/generate_http_cert.py.
#   generate_http_cert.py plugin -defaults_file F -ipaddress IP
#       writes the plugin cluster certificate and key for IP, signed by the plugin CA (made once, then
#       kept), at the paths PluginCertificateStore reads.
#   generate_http_cert.py web -defaults_file F [-ipaddress IP]
#       writes the web console certificate and key, signed by the web console CA (made once, then kept; used by
#       start.sh when they are missing).
# A CA is written to /usr/local/share/ca-certificates, and update-ca-certificates makes the machine trust it.
# F is an INI file with a [certificate] section: country, organization, organizational_unit,
# ca_common_name, days, key_bits (see generate_plugin_certificate.conf).
import argparse
import configparser
import datetime
import ipaddress
import os
import socket
import subprocess
import sys

from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.x509.oid import ExtendedKeyUsageOID, NameOID

# PluginCertificateStore paths
WEB_CERT = "/etc/ssl/certs/miverel/san_and_nas_web_server.crt"
WEB_KEY = "/etc/ssl/private/san_and_nas_web_server.key"
PLUGIN_CERT = "/etc/ssl/certs/miverel/san_and_nas_web_server_plugin.crt"
PLUGIN_KEY = "/etc/ssl/private/san_and_nas_web_server_plugin.key"
PLUGIN_CA_CERT = "/usr/local/share/ca-certificates/miverel_ca_plugin.crt"
PLUGIN_CA_KEY = "/etc/ssl/private/miverel_ca_plugin.key"
WEB_CA_CERT = "/usr/local/share/ca-certificates/miverel_ca.crt"
WEB_CA_KEY = "/etc/ssl/private/miverel_ca.key"


def read_defaults(path):
    cfg = configparser.ConfigParser()
    if not cfg.read(path) or not cfg.has_section("certificate"):
        raise SystemExit(f"error: defaults file '{path}' is missing or has no [certificate] section")
    c = cfg["certificate"]
    return {
        "country": c.get("country", ""),
        "organization": c.get("organization", ""),
        "organizational_unit": c.get("organizational_unit", ""),
        "ca_common_name": c.get("ca_common_name", "MiveRel CA"),
        "days": c.getint("days", 3650),
        "key_bits": c.getint("key_bits", 2048),
    }


def subject(d, common_name):
    attrs = [(NameOID.COUNTRY_NAME, d["country"]), (NameOID.ORGANIZATION_NAME, d["organization"]),
             (NameOID.ORGANIZATIONAL_UNIT_NAME, d["organizational_unit"]), (NameOID.COMMON_NAME, common_name)]
    return x509.Name([x509.NameAttribute(oid, v) for oid, v in attrs if v])


def new_key(d):
    return rsa.generate_private_key(public_exponent=65537, key_size=d["key_bits"])


def build(d, subj, key, issuer, issuer_key, is_ca, sans):
    now = datetime.datetime.now(datetime.timezone.utc)
    b = (x509.CertificateBuilder()
         .subject_name(subj).issuer_name(issuer).public_key(key.public_key())
         .serial_number(x509.random_serial_number())
         .not_valid_before(now - datetime.timedelta(minutes=5))
         .not_valid_after(now + datetime.timedelta(days=d["days"]))
         .add_extension(x509.BasicConstraints(ca=is_ca, path_length=None), critical=True)
         .add_extension(x509.SubjectKeyIdentifier.from_public_key(key.public_key()), critical=False))
    if is_ca:
        b = b.add_extension(x509.KeyUsage(False, False, False, False, False, True, True, False, False), critical=True)
    else:
        b = (b.add_extension(x509.KeyUsage(True, False, True, False, False, False, False, False, False), critical=True)
             .add_extension(x509.ExtendedKeyUsage([ExtendedKeyUsageOID.SERVER_AUTH, ExtendedKeyUsageOID.CLIENT_AUTH]),
                            critical=False)
             .add_extension(x509.SubjectAlternativeName(sans), critical=False))
    return b.sign(issuer_key, hashes.SHA256())


def write(path, data, mode):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    tmp = path + ".tmp"
    fd = os.open(tmp, os.O_WRONLY | os.O_CREAT | os.O_TRUNC, mode)
    with os.fdopen(fd, "wb") as f:
        f.write(data)
    os.chmod(tmp, mode)
    os.replace(tmp, path)
    print(f"written {path}")


def pem_cert(cert):
    return cert.public_bytes(serialization.Encoding.PEM)


def pem_key(key):
    return key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                             serialization.NoEncryption())


def load_ca(cert_path, key_path):
    try:
        with open(cert_path, "rb") as f:
            cert = x509.load_pem_x509_certificate(f.read())
        with open(key_path, "rb") as f:
            key = serialization.load_pem_private_key(f.read(), password=None)
    except (OSError, ValueError):
        return None
    if cert.public_key().public_numbers() != key.public_key().public_numbers():
        return None
    return cert, key


def ca(d, common_name, cert_path, key_path):
    kept = load_ca(cert_path, key_path)
    if kept is not None:
        print(f"kept CA {cert_path}")
        return kept
    ca_key = new_key(d)
    ca_name = subject(d, common_name)
    ca_cert = build(d, ca_name, ca_key, ca_name, ca_key, True, None)
    write(key_path, pem_key(ca_key), 0o600)
    write(cert_path, pem_cert(ca_cert), 0o644)
    subprocess.run(["update-ca-certificates"], check=True, stdout=subprocess.DEVNULL)
    return ca_cert, ca_key


def plugin(d, ip):
    ca_cert, ca_key = ca(d, d["ca_common_name"], PLUGIN_CA_CERT, PLUGIN_CA_KEY)
    key = new_key(d)
    cert = build(d, subject(d, str(ip)), key, ca_cert.subject, ca_key, False, [x509.IPAddress(ip)])
    write(PLUGIN_KEY, pem_key(key), 0o600)
    write(PLUGIN_CERT, pem_cert(cert), 0o644)


def web(d, ip):
    host = socket.gethostname()
    sans = [x509.DNSName(host), x509.DNSName("localhost"), x509.IPAddress(ipaddress.ip_address("127.0.0.1"))]
    if ip is not None and ip != ipaddress.ip_address("127.0.0.1"):
        sans.append(x509.IPAddress(ip))
    ca_cert, ca_key = ca(d, "MiveRel web console CA", WEB_CA_CERT, WEB_CA_KEY)
    key = new_key(d)
    cert = build(d, subject(d, host), key, ca_cert.subject, ca_key, False, sans)
    write(WEB_KEY, pem_key(key), 0o600)
    write(WEB_CERT, pem_cert(cert), 0o644)


def main():
    ap = argparse.ArgumentParser(prog="generate_http_cert.py")
    ap.add_argument("kind", choices=["plugin", "web"])
    ap.add_argument("-defaults_file", required=True)
    ap.add_argument("-ipaddress")
    args = ap.parse_args()
    try:
        ip = ipaddress.IPv4Address(args.ipaddress) if args.ipaddress else None
    except ValueError:
        raise SystemExit(f"error: invalid IPv4 address '{args.ipaddress}'")
    if args.kind == "plugin" and ip is None:
        raise SystemExit("error: -ipaddress is required for the plugin certificate")
    d = read_defaults(args.defaults_file)
    plugin(d, ip) if args.kind == "plugin" else web(d, ip)
    return 0


if __name__ == "__main__":
    sys.exit(main())
