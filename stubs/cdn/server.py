# Stand-in for the launcher's CDN (launcher-cdn.example) and game portal (game-portal.example),
# which can't be reached here: a static HTTPS file server that answers HTTP/1.1, serving one folder.
# Usage: server.py ROOT CERT KEY [PORT]
import functools
import ssl
import sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send_error(self, code, message=None, explain=None):
        # A CDN keeps the connection open after an error reply, as after any other.
        super().send_error(code, message, explain)
        self.close_connection = False


root, cert, key = sys.argv[1:4]
port = int(sys.argv[4]) if len(sys.argv) > 4 else 443
server = ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=root))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
