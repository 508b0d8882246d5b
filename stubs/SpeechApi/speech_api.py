#!/usr/bin/env python3
"""Stand-in for the hosted speech-to-text APIs (OpenAI-compatible, Deepgram, ElevenLabs), which can't be
reached here: a loopback server that "transcribes" the audio it receives by measuring it. The audio is
decoded (ffmpeg for any format, else Python's wave module for WAV), cut into utterances where the sound
level stays low for 0.25 s or more, and the transcript names them, e.g.
"2 utterances in 1.84 seconds: 0.71s 0.62s".

  POST .../audio/transcriptions   multipart file, model, language; "Authorization: Bearer K" -> {"text"}
  POST .../listen?model=M&language=L|detect_language=true   raw audio; "Authorization: Token K"
                                  -> {"metadata", "results": {"channels": [{"alternatives": [{"transcript"}]}]}}
  POST .../speech-to-text         multipart file, model_id, language_code; "xi-api-key: K" -> {"text", "words"}
Settings for the agent: speechApiEndpoint = http://127.0.0.1:PORT/v1 (OpenAI-compatible: provider custom or
openai), http://127.0.0.1:PORT/v1/listen (deepgram), http://127.0.0.1:PORT/v1/speech-to-text (elevenlabs),
and any speechApiKey. A request without a key gets 401; audio that can't be decoded gets 400.

Usage: python3 speech_api.py [--port N] [--host 127.0.0.1]
Port 0 picks a free port; the first stdout line is "listening http://HOST:PORT".
"""
import argparse, array, io, json, shutil, subprocess, wave
from email.parser import BytesParser
from email.policy import default as email_policy
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

RATE = 16000


def decode(audio):
    """16 kHz mono samples of any audio ffmpeg reads, or of a 16-bit WAV without it."""
    if shutil.which("ffmpeg"):
        run = subprocess.run(["ffmpeg", "-nostdin", "-loglevel", "error", "-i", "pipe:0", "-f", "s16le",
                              "-ac", "1", "-ar", str(RATE), "pipe:1"], input=audio, capture_output=True)
        if run.returncode != 0:
            raise ValueError(run.stderr.decode(errors="replace").strip() or "ffmpeg failed")
        return array.array("h", run.stdout[: len(run.stdout) // 2 * 2]), RATE
    with wave.open(io.BytesIO(audio)) as w:
        if w.getsampwidth() != 2:
            raise ValueError("only 16-bit WAV can be read without ffmpeg")
        samples, channels = array.array("h", w.readframes(w.getnframes())), w.getnchannels()
        return array.array("h", samples[::channels]), w.getframerate()


def utterances(samples, rate):
    """(start, end) seconds of the stretches louder than a tenth of the loudest 20 ms frame."""
    frame = rate // 50
    levels = [(sum(s * s for s in samples[i:i + frame]) / frame) ** 0.5 for i in range(0, len(samples) - frame + 1, frame)]
    threshold = max(200.0, max(levels, default=0) / 10)
    spans, start, quiet = [], None, 0
    for i, level in enumerate(levels + [0.0] * 13):
        if level >= threshold:
            start, quiet = (i if start is None else start), 0
        elif start is not None:
            quiet += 1
            if quiet >= 13:  # 0.26 s of quiet ends an utterance
                spans.append((start * 0.02, (i - quiet + 1) * 0.02))
                start, quiet = None, 0
    return spans


def transcribe(audio):
    samples, rate = decode(audio)
    duration = len(samples) / rate
    spans = utterances(samples, rate)
    text = "%d utterance%s in %.2f seconds" % (len(spans), "" if len(spans) == 1 else "s", duration)
    if spans:
        text += ": " + " ".join("%.2fs" % (end - start) for start, end in spans)
    return text, duration, spans


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def do_POST(self):
        url = urlparse(self.path)
        route = url.path.rstrip("/")
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        auth = self.headers.get("Authorization") or ""
        if route.endswith("/audio/transcriptions"):
            key, fields = auth[len("Bearer "):] if auth.startswith("Bearer ") else "", form(self.headers, body)
            audio, language = fields.get("file"), (fields.get("language") or b"").decode()
        elif route.endswith("/listen"):
            query = {k: v[0] for k, v in parse_qs(url.query).items()}
            key, audio, language = auth[len("Token "):] if auth.startswith("Token ") else "", body, query.get("language", "")
        elif route.endswith("/speech-to-text"):
            key, fields = self.headers.get("xi-api-key") or "", form(self.headers, body)
            audio, language = fields.get("file"), (fields.get("language_code") or b"").decode()
        else:
            return self.send(404, {"error": {"message": "Unknown path " + url.path}})
        if not key.strip():
            return self.send(401, {"error": {"message": "No API key given"}})
        try:
            text, duration, spans = transcribe(audio or b"")
        except (ValueError, EOFError, wave.Error) as error:
            return self.send(400, {"error": {"message": "Could not decode the audio: %s" % error}})
        language = language or "en"
        if route.endswith("/listen"):
            words = [{"word": "utterance", "start": s, "end": e, "confidence": 1.0} for s, e in spans]
            return self.send(200, {"metadata": {"duration": duration, "channels": 1, "models": [parse_qs(url.query).get("model", [""])[0]]},
                                   "results": {"channels": [{"detected_language": language, "alternatives": [
                                       {"transcript": text, "confidence": 1.0, "words": words}]}]}})
        if route.endswith("/speech-to-text"):
            return self.send(200, {"language_code": language, "language_probability": 1.0, "text": text,
                                   "words": [{"text": "utterance", "start": s, "end": e, "type": "word"} for s, e in spans]})
        return self.send(200, {"text": text})

    def send(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def form(headers, body):
    """The fields of a multipart/form-data body, name -> bytes."""
    message = BytesParser(policy=email_policy).parsebytes(
        b"Content-Type: " + (headers.get("Content-Type") or "").encode() + b"\r\n\r\n" + body)
    fields = {}
    for part in message.iter_parts() if message.is_multipart() else []:
        name = part.get_param("name", header="content-disposition")
        if name:
            fields[name] = part.get_payload(decode=True) or b""
    return fields


def main():
    parser = argparse.ArgumentParser(description="Loopback stand-in for hosted speech-to-text APIs")
    parser.add_argument("--port", type=int, default=18091)
    parser.add_argument("--host", default="127.0.0.1")
    args = parser.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    print("listening http://%s:%d" % (args.host, server.server_address[1]), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
