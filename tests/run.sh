#!/usr/bin/env bash
# Builds everything and runs every test under Mono in Xvfb; ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
export MONO_IOMAP=all PATH="$PWD/stubs/bin:$PATH"
dotnet build tests/Tests.csproj -v q -nologo || { echo "0 passed, 1 failed"; exit 1; }
runner=$(dotnet nuget locals global-packages -l | sed "s/^global-packages: //")xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
out=$(mktemp -d)
# A home of its own, so settings, Mono's registry and the agent's files start clean.
HOME="$out/home" xvfb-run -a -s "-screen 0 1600x1000x24" \
  mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -xml "$out/results.xml" "$@"
python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().findall("assembly")
    p = sum(int(x.get("passed", 0)) for x in a); f = sum(int(x.get("failed", 0)) + int(x.get("errors", 0)) for x in a)
except Exception:
    p, f = 0, 1
print(f"{p} passed, {f} failed")
sys.exit(1 if f or not p else 0)
PY
