#!/usr/bin/env bash
# Starts Worship Maker the way a user here does: ./run.sh [--smoke-render AUDIO ... | --smoke-ai]
# Builds it first when the exe is missing. Under Xvfb: xvfb-run -a ./run.sh
# test.sh sources it with WORSHIPMAKER_SETUP_ONLY=1 for the FFmpeg link and LD_LIBRARY_PATH alone.
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
bin="$here/src/bin/Debug/net48"

# FFmpeg is looked for at tools/ffmpeg/bin/ffmpeg.exe; here that is Debian's ffmpeg.
if [ ! -e "$here/tools/ffmpeg/bin/ffmpeg.exe" ]; then
  mkdir -p "$here/tools/ffmpeg/bin"
  ln -sf "$(command -v ffmpeg)" "$here/tools/ffmpeg/bin/ffmpeg.exe"
fi

# libwhisper.so finds its ggml libraries only through LD_LIBRARY_PATH.
case "$(uname -m)" in aarch64|arm64) rid=linux-arm64 ;; *) rid=linux-x64 ;; esac
export LD_LIBRARY_PATH="$bin/runtimes/$rid${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

[ -z "${WORSHIPMAKER_SETUP_ONLY:-}" ] || return 0
[ -f "$bin/WorshipMaker.exe" ] || dotnet build "$here/src" -nologo -v q >&2

# The licensing service's stand-in (stubs/license_server.py), on the port that src/App.config names;
# the self-test modes run before the licence check and don't need it.
if [[ "${1:-}" != --smoke-* ]] && ! (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null; then
  nohup python3 "$here/stubs/license_server.py" 8765 >/dev/null 2>&1 &
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null && break; sleep 0.1; done
fi

exec mono "$bin/WorshipMaker.exe" "$@"
