# Stand-in for the McBrowser engine (a separate Python program that the launcher starts and that
# can't be had here). Standard library only: it serves the health check and a plain panel page on
# 127.0.0.1:4000, prints what it does (the launcher logs that output), and exits with code 98 when
# the port is taken.
import os
import sys
import threading
import webbrowser
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOST, PORT = "127.0.0.1", 4000
PANEL_URL = "http://%s:%d/" % (HOST, PORT)
PORT_IN_USE_EXIT_CODE = 98


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/health":
            self.answer(200, "application/json", '{"status": "ok"}')
        elif self.path == "/":
            self.answer(200, "text/html; charset=utf-8",
                        "<!doctype html><title>McBrowser</title><h1>McBrowser</h1><p>Motor en marcha.</p>")
        else:
            self.answer(404, "text/plain; charset=utf-8", "No encontrado")

    def answer(self, status, content_type, body):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        print("[motor] %s %s" % (self.address_string(), fmt % args))


def main():
    try:
        server = ThreadingHTTPServer((HOST, PORT), Handler)
    except OSError as ex:
        print("[motor] No se pudo abrir %s:%d: %s" % (HOST, PORT, ex))
        sys.exit(PORT_IN_USE_EXIT_CODE)
    print("[motor] Escuchando en " + PANEL_URL)
    if os.environ.get("MCB_NO_BROWSER") != "1":
        print("[motor] Abriendo el panel: " + PANEL_URL)
        # A browser that runs in the foreground must not hold up the server.
        threading.Thread(target=webbrowser.open, args=(PANEL_URL,), daemon=True).start()
    server.serve_forever()


if __name__ == "__main__":
    main()
