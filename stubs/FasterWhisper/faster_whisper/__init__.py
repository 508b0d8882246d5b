"""Stand-in for the faster_whisper package (its CTranslate2 models can't be downloaded here), for the sidecar
that FasterWhisperTranscriber runs. WhisperModel(...).transcribe(audio) takes 16 kHz float samples and
"recognises" them by measuring: each stretch louder than a tenth of the loudest 20 ms frame, ended by 0.26 s
of quiet, is one segment whose text names its length, e.g. "utterance of 0.62 seconds".
install.sh beside this folder puts it into the sidecar's venv."""
from types import SimpleNamespace

import numpy as np

RATE = 16000


class WhisperModel:
    def __init__(self, model_size_or_path, device="auto", compute_type="default", cpu_threads=0, **kwargs):
        self.model = model_size_or_path

    def transcribe(self, audio, language=None, **options):
        samples = np.asarray(audio, dtype=np.float32)
        frame = RATE // 50
        count = len(samples) // frame
        levels = np.sqrt((samples[: count * frame].reshape(count, frame) ** 2).mean(axis=1)) if count else np.zeros(0)
        threshold = max(0.006, float(levels.max(initial=0)) / 10)
        segments, start, quiet = [], None, 0
        for i, level in enumerate(list(levels) + [0.0] * 13):
            if level >= threshold:
                start, quiet = (i if start is None else start), 0
            elif start is not None:
                quiet += 1
                if quiet >= 13:
                    begin, end = start * 0.02, (i - quiet + 1) * 0.02
                    segments.append(SimpleNamespace(start=begin, end=end, text=" utterance of %.2f seconds" % (end - begin)))
                    start, quiet = None, 0
        info = SimpleNamespace(language=language or "en", language_probability=1.0, duration=len(samples) / RATE)
        return iter(segments), info
