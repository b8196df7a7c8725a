#!/usr/bin/env python3
# Stand-in for the MiveRel appliance's HTTPS web front (nginx on the management address, port 443): it publishes the
# plugin setup endpoint of appliance.conf (e.g. https://127.0.0.1/vcenter/setup/...) by forwarding it to the setup
# REST provider on http://localhost:5002, as the log bundle URLs that the setup service answers expect.
import argparse
import configparser
import ssl
import urllib.error
import urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CONF_PATH = "/etc/miverel/appliance.conf"
WEB_CERT_PATH = "/etc/ssl/certs/miverel/san_and_nas_web_server.crt"
WEB_KEY_PATH = "/etc/ssl/private/san_and_nas_web_server.key"
SETUP_REST = "http://localhost:5002"


class Handler(BaseHTTPRequestHandler):
    prefix = "/vcenter/setup"

    def forward(self):
        if not (self.path + "/").startswith(self.prefix + "/"):
            self.send_error(404)
            return
        length = int(self.headers.get("Content-Length") or 0)
        request = urllib.request.Request(SETUP_REST + (self.path[len(self.prefix):] or "/"), method=self.command,
                                         data=self.rfile.read(length) if length else None,
                                         headers={k: v for k, v in self.headers.items() if k.lower() != "host"})
        try:
            response = urllib.request.urlopen(request, timeout=60)
        except urllib.error.HTTPError as e:
            response = e
        except urllib.error.URLError:
            self.send_error(502)
            return
        body = response.read()
        self.send_response(response.status)
        for key, value in response.headers.items():
            if key.lower() not in ("transfer-encoding", "connection", "content-length"):
                self.send_header(key, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = forward


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--bind", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=443)
    args = ap.parse_args()
    conf = configparser.ConfigParser()
    conf.read(CONF_PATH)
    Handler.prefix = "/" + conf.get("appliance", "plugin_setup_endpoint", fallback="/vcenter/setup").strip("/")
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(WEB_CERT_PATH, WEB_KEY_PATH)
    server = ThreadingHTTPServer((args.bind, args.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"web front stand-in listening on https://{args.bind}:{args.port}{Handler.prefix} -> {SETUP_REST}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
