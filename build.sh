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

# Runs the core host (042) in console mode until Enter/Ctrl+C. The database is QUASARO_CORE_DB (a connection
# string) or else a fresh SQL Server stand-in; its schema is brought up with the data access's own updater first.
run_core() {
  build
  if [ -z "${QUASARO_CORE_DB:-}" ]; then
    local port pid
    read -r port pid _ < <(stubs/SqlServer/start.sh)
    trap "kill $pid" EXIT
    QUASARO_CORE_DB="Data Source=127.0.0.1,$port;Initial Catalog=QuasaRo;User ID=sa;Password=sa;Encrypt=false"
  fi
  export CUSTOMCONNSTR_Database="$QUASARO_CORE_DB"
  cd 042_QuasaRoCoreHost/bin/Release/net48
  csharp -r:QuasaRo.Core.Host.exe -r:QuasaRo.Core.DataAccess.dll \
    -e 'new QuasaRo.Core.Host.QuasaRoHostService(); QuasaRo.Core.DataAccess.DatabaseSchemeUpdater.UpdateDatabaseScheme();'
  mono QuasaRo.Core.Host.exe -console
}

case "${1:-build}" in
  build) build ;;
  test) run_tests ;;
  core) run_core ;;
  *) echo "usage: $0 [build|test|core]" >&2; exit 2 ;;
esac
