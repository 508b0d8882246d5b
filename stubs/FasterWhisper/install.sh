#!/bin/sh
# Puts the faster_whisper stand-in beside this script into the venv that FasterWhisperTranscriber uses
# (<temp>/agent/faster-whisper/venv), so the agent runs its real sidecar script on it without pip.
# Needs Debian's python3, python3-venv and python3-numpy: apt-get install -y python3-venv python3-numpy
set -e
root="${TMPDIR:-/tmp}/agent/faster-whisper"
here="$(cd "$(dirname "$0")" && pwd)"
/usr/bin/python3 -m venv --system-site-packages "$root/venv"
site="$("$root/venv/bin/python" -c 'import sysconfig; print(sysconfig.get_paths()["purelib"])')"
echo "$here" > "$site/faster_whisper_standin.pth"
"$root/venv/bin/python" -c 'import numpy, faster_whisper'
date -u +%Y-%m-%dT%H:%M:%SZ > "$root/installed.marker"
echo "faster-whisper stand-in installed in $root/venv"
