"""Stand-in for the data sources ArsaBul Atlas reads, which can't be reached from here: the TKGM
parcel service, the World_Imagery satellite tiles and the municipalities' zoning services. It
answers from stubs/parcels.json and the request. Run: python3 stubs/sources.py PORT (on 127.0.0.1),
and point the program at it with ARSABUL_SOURCES=http://127.0.0.1:PORT."""
import json
import os
import re
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "parcels.json"), encoding="utf-8") as f:
    DATA = json.load(f)


def contains(ring, lon, lat):
    inside = False
    for (x1, y1), (x2, y2) in zip(ring, ring[1:] + ring[:1]):
        if (y1 > lat) != (y2 > lat) and lon < x1 + (lat - y1) * (x2 - x1) / (y2 - y1):
            inside = not inside
    return inside


def tile(x, y):
    colour = bytes(((x * 67) % 200 + 30, (y * 89) % 200 + 30, ((x + y) * 43) % 200 + 30))
    rows = b"".join(b"\0" + colour * 256 for _ in range(256))

    def chunk(kind, body):
        return struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 256, 256, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


class Handler(BaseHTTPRequestHandler):
    def answer(self, body, kind="application/json"):
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        host, _, path = self.path.lstrip("/").partition("/")
        parcel = re.fullmatch(r"megsiswebapi\.v3/api/parsel/([-\d.]+)/([-\d.]+)/?", path)
        imagery = re.fullmatch(r"ArcGIS/rest/services/World_Imagery/MapServer/tile/\d+/(\d+)/(\d+)", path)
        if host == "cbsapi.tkgm.gov.tr" and parcel:
            lat, lon = float(parcel.group(1)), float(parcel.group(2))
            found = [f for f in DATA["features"] if contains(f["geometry"]["coordinates"][0], lon, lat)]
            self.answer(json.dumps(found[0], ensure_ascii=False).encode("utf-8") if found else None)
        elif host == "services.arcgisonline.com" and imagery:
            self.answer(tile(int(imagery.group(2)), int(imagery.group(1))), "image/png")
        else:
            self.answer(None)

    def do_POST(self):
        parcel = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        keys = ("ilceAd", "adaNo", "parselNo")
        found = [r for r in DATA["imar"] if all(str(parcel.get(k)) == r[k] for k in keys)]
        self.answer(json.dumps(found[0], ensure_ascii=False).encode("utf-8") if found else None)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
