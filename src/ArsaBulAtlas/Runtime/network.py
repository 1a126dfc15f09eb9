"""Connection helper for ArsaBul Atlas: reads one JSON request from standard input, makes the HTTP
request and writes one JSON reply to standard output: {status: 200, body: <base64>} for a reply,
{status: <code>, error} for an HTTP error, {status: 0, error} when no HTTP reply came."""
import base64
import json
import os
import sys
import urllib.error
import urllib.parse
import urllib.request


def fetch(request):
    headers = {}
    if request.get("mode") == "municipal":
        # The municipality's service is asked for the parcel's zoning with the parcel as JSON.
        url, method, body = request["baseUrl"], "POST", json.dumps(request["parcel"])
        headers["Content-Type"] = "application/json"
    else:
        url, method, body = request["url"], request.get("method") or "GET", request.get("body")
    sources = os.environ.get("ARSABUL_SOURCES")
    if sources:
        # Every request goes to one local address instead, the original host as first path segment.
        parts = urllib.parse.urlsplit(url)
        url = sources.rstrip("/") + "/" + parts.netloc + parts.path + ("?" + parts.query if parts.query else "")
    data = None if body is None else body.encode("utf-8")
    try:
        with urllib.request.urlopen(urllib.request.Request(url, data, headers, method=method), timeout=60) as reply:
            return {"status": 200, "body": base64.b64encode(reply.read()).decode("ascii")}
    except urllib.error.HTTPError as e:
        return {"status": e.code, "error": str(e.reason)}
    except Exception as e:
        return {"status": 0, "error": str(e)}


if __name__ == "__main__":
    sys.stdout.write(json.dumps(fetch(json.loads(sys.stdin.buffer.read().decode("utf-8")))))
