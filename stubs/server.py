"""Stand-in for the history server and the font site that GalleMex.dll talks to, bound to 127.0.0.1.

python3 stubs/server.py PORT FOLDER
GET answers with the file in FOLDER named by the last segment of the request's path (also when the
request line holds a full URL, as one sent through a proxy does), or 404; POST answers with its body."""
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = os.path.join(FOLDER, os.path.basename(urlsplit(self.path).path))
        if not os.path.isfile(path):
            return self.answer(404, b"not found")
        with open(path, "rb") as served:
            self.answer(200, served.read())

    def do_POST(self):
        self.answer(200, self.rfile.read(int(self.headers.get("Content-Length", 0))))


if __name__ == "__main__":
    FOLDER = sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
