# Stand-in for the RALDAREN panel at https://config-panel.example: serves the files under DIR over HTTPS on
# 127.0.0.1:443 (404 for what is not there), with the certificate that stubs/setup.sh makes and trusts.
# Usage (root): python3 stubs/panel.py DIR  -- DIR holds messages-manifest.json, music-manifest.json,
# sounds-manifest.json and music/<version>.mp3.
import functools, http.server, ssl, sys

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[1])
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain("/usr/local/share/ca-certificates/config-panel.example.crt", "/etc/ssl/private/config-panel.example.key")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
