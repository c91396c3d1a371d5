#!/usr/bin/env bash
# Builds and starts the app under Mono, with the stand-ins of stubs/bin first on PATH.
# Uses $DISPLAY when there is one, else a virtual display (Xvfb).
set -eu
cd "$(dirname "$0")/.."
dotnet build EvviRio/Bratania.csproj -v q -nologo >/dev/null
export MONO_IOMAP=all PATH="$PWD/stubs/bin:$PATH"
app=EvviRio/bin/Debug/net48/Bratania.exe
if [ -n "${DISPLAY:-}" ]; then exec mono "$app" "$@"; fi
exec xvfb-run -a -s "-screen 0 1600x1000x24" mono "$app" "$@"
