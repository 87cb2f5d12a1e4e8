#!/usr/bin/env bash
# QuasaRo build and run commands. See README.md.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
XUNIT_VERSION=2.9.3
NUGET_ROOT="${NUGET_PACKAGES:-$HOME/.nuget/packages}"

build() {
  dotnet build QuasaRo.sln -c Release -nologo -v q "$@"
}

run_tests() {
  build
  local dll=tests/QuasaRo.Tests/bin/Release/net48/QuasaRo.Tests.dll
  mkdir -p tests/results
  set +e
  mono "$NUGET_ROOT/xunit.runner.console/$XUNIT_VERSION/tools/net48/xunit.console.exe" "$dll" -noshadow -xml tests/results/results.xml
  local rc=$?
  set -e
  python3 - tests/results/results.xml <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    root = ET.parse(sys.argv[1]).getroot()
except Exception:
    print("0 passed, 1 failed"); sys.exit(0)
p = f = s = 0
for a in root.iter('assembly'):
    p += int(a.get('passed', 0)); f += int(a.get('failed', 0)); s += int(a.get('skipped', 0))
print(f"{p} passed, {f} failed, {s} skipped")
PY
  return $rc
}

case "${1:-build}" in
  build) build ;;
  test) run_tests ;;
  *) echo "usage: $0 [build|test]" >&2; exit 2 ;;
esac
