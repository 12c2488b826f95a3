"""Serves a stand-in's request handler over HTTPS on 127.0.0.1, with the given values set on the
server for the handler to read. Shared by s3.py and vendor.py."""
import ssl
from http.server import ThreadingHTTPServer

def serve(handler, port, cert, key, **values):
    server = ThreadingHTTPServer(('127.0.0.1', port), handler)
    for name, value in values.items():
        setattr(server, name, value)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
