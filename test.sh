#!/usr/bin/env bash
# Builds Worship Maker and runs its tests under Xvfb, with run.sh's FFmpeg link and LD_LIBRARY_PATH.
WORSHIPMAKER_SETUP_ONLY=1 source "$(dirname "$0")/run.sh"
exec xvfb-run -a dotnet test "$here/tests/WorshipMaker.Tests" "$@"
