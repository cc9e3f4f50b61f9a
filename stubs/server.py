#!/usr/bin/env python3
"""Stand-in for the Murmur service, not the service itself: sign-in by emailed code (the code is
printed here instead), speech-to-text handed on to pocketsphinx_continuous, and AI text built from
the input, since no package here runs a language model. Python's standard library only.

    python3 stubs/server.py [PORT] [VERSION]

listens on 127.0.0.1:PORT (8765) and reports VERSION (0.0.0, so nothing is newer) as the newest.
"""
import json
import os
import random
import re
import secrets
import subprocess
import sys
import tempfile
import threading
import wave
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

codes, tokens = {}, {}
lock = threading.Lock()
VERSION = "0.0.0"


def sentences(text):
    return [s.strip() for s in re.split(r"(?<=[.!?])\s+|\n+", text or "") if s.strip()]


def first(pattern, text):
    found = re.search(pattern, text or "")
    return found.group(0) if found else ""


DATE = r"\b\d{4}-\d{2}-\d{2}\b"
TIME = r"\b(?:[01]\d|2[0-3]):[0-5]\d\b"


def reply(instructions, text):
    """The instructions' JSON example filled from the input; a JSON array input unchanged;
    otherwise the input's first two sentences."""
    said = sentences(text)
    start, end = instructions.find("{"), instructions.rfind("}")
    shape = None
    if start >= 0 and end > start:
        try:
            shape = json.loads(instructions[start:end + 1])
        except ValueError:
            shape = None
    if isinstance(shape, dict):
        feed = iter(said)

        def fill(value):
            if isinstance(value, dict):
                return {k: fill(v) for k, v in value.items()}
            if isinstance(value, list):
                if value and isinstance(value[0], dict):
                    return [fill(value[0])]
                return said[:2]
            if isinstance(value, str):
                if value == "YYYY-MM-DD" or re.fullmatch(DATE, value):
                    return first(DATE, text)
                if value == "HH:MM" or re.fullmatch(TIME, value):
                    return first(TIME, text)
                return next(feed, "")
            return value

        return json.dumps(fill(shape))
    try:
        if isinstance(json.loads(text), list):
            return text
    except ValueError:
        pass
    return " ".join(said[:2])


def form(body, content_type):
    """The fields of a multipart/form-data body, as bytes."""
    boundary = re.search(r"boundary=\"?([^\";]+)", content_type or "")
    fields = {}
    if not boundary:
        return fields
    for part in body.split(b"--" + boundary.group(1).encode()):
        head, sep, content = part.partition(b"\r\n\r\n")
        name = re.search(rb'name="([^"]*)"', head)
        if sep and name:
            fields[name.group(1).decode()] = content[:-2] if content.endswith(b"\r\n") else content
    return fields


def transcribe(pcm):
    """pocketsphinx's words and times, with a spacing token between words, all speaker_0."""
    with tempfile.TemporaryDirectory() as folder:
        path = os.path.join(folder, "audio.wav")
        with wave.open(path, "wb") as w:
            w.setnchannels(1)
            w.setsampwidth(2)
            w.setframerate(16000)
            w.writeframes(pcm)
        out = subprocess.run(["pocketsphinx_continuous", "-infile", path, "-time", "yes", "-logfn", "/dev/null"],
                             capture_output=True, text=True).stdout
    words = []
    for line in out.splitlines():
        f = line.split()
        if len(f) != 4 or not re.fullmatch(r"[\d.]+", f[1]):
            continue
        word = f[0].split("(")[0]
        if word[:1] in "<[+":
            continue
        if words:
            words.append({"text": " ", "start": float(f[1]), "end": float(f[1]), "type": "spacing", "speaker_id": "speaker_0"})
        words.append({"text": word, "start": float(f[1]), "end": float(f[2]), "type": "word", "speaker_id": "speaker_0"})
    return {"text": "".join(w["text"] for w in words), "words": words}


class Service(BaseHTTPRequestHandler):
    def send(self, status, obj):
        data = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/api/version":
            base = "http://%s:%d" % self.server.server_address[:2]
            return self.send(200, {"version": VERSION, "url": base + "/download/" + VERSION})
        self.send(404, {"error": "not-found", "message": "Nothing is here."})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        name = self.path[len("/api/"):] if self.path.startswith("/api/") else ""
        asked = {}
        if self.headers.get("Content-Type", "").startswith("application/json"):
            try:
                asked = json.loads(body or b"{}")
            except ValueError:
                return self.send(400, {"error": "bad-json", "message": "The request was not JSON."})
        if name == "sign-in/code":
            email = str(asked.get("email", "")).strip()
            if "@" not in email:
                return self.send(400, {"error": "bad-email", "message": "That doesn't look like an email address."})
            code = "%06d" % random.SystemRandom().randrange(1000000)
            with lock:
                codes[email.lower()] = code
            print("sign-in code for %s: %s" % (email, code), flush=True)
            return self.send(200, {})
        if name == "sign-in/verify":
            email = str(asked.get("email", "")).strip()
            with lock:
                good = codes.get(email.lower()) == str(asked.get("code", "")).strip()
                if good:
                    del codes[email.lower()]
                    token = secrets.token_hex(16)
                    tokens[token] = email
            if not good:
                return self.send(401, {"error": "bad-code", "message": "That code isn't right. Check the email and try again."})
            person = email.split("@")[0].split(".")[0].capitalize()
            return self.send(200, {"token": token, "email": email, "name": person})
        auth = self.headers.get("Authorization", "")
        with lock:
            signed_in = auth.startswith("Bearer ") and auth[7:] in tokens
        if not signed_in:
            return self.send(401, {"error": "signed-out", "message": "Please sign in to Murmur again."})
        if name == "murmur-stt":
            fields = form(body, self.headers.get("Content-Type"))
            if "file" not in fields:
                return self.send(400, {"error": "no-file", "message": "No recording was sent."})
            return self.send(200, transcribe(fields["file"]))
        if name == "murmur-ai":
            return self.send(200, {"text": reply(str(asked.get("instructions", "")), str(asked.get("input", "")))})
        self.send(404, {"error": "not-found", "message": "Nothing is here."})

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    VERSION = sys.argv[2] if len(sys.argv) > 2 else VERSION
    server = ThreadingHTTPServer(("127.0.0.1", port), Service)
    print("Murmur service stand-in on http://127.0.0.1:%d, version %s" % (port, VERSION), flush=True)
    server.serve_forever()
