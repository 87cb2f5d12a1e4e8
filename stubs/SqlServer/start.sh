#!/usr/bin/env bash
# Stands in for Microsoft SQL Server: builds the TDS stand-in if needed, starts it on a free port with a
# fresh database folder, waits until it listens and prints "<port> <pid> <folder>".
# Usage: stubs/SqlServer/start.sh [database-folder]      (stop it with: kill <pid>)
set -euo pipefail
DIR="$(cd "$(dirname "$0")" && pwd)"
DLL="${QUASARO_SQLSERVER_DLL:-$DIR/bin/Release/net10.0/SqlServer.dll}"
if [ ! -f "$DLL" ] || [ -n "$(find "$DIR" -name '*.cs' -newer "$DLL" -print -quit)" ]; then
  QUASARO_ARTIFACTS= dotnet build "$DIR/SqlServer.csproj" -c Release -nologo -v q >&2
  DLL="$DIR/bin/Release/net10.0/SqlServer.dll"
fi
DB="${1:-$(mktemp -d /tmp/quasaro-sql.XXXXXX)/}"
LOG="$(mktemp /tmp/quasaro-sql-log.XXXXXX)"
nohup dotnet "$DLL" 0 "$DB" >"$LOG" 2>&1 &
PID=$!
for _ in $(seq 1 100); do
  PORT="$(awk '/^LISTENING/{print $2; exit}' "$LOG")"
  if [ -n "$PORT" ]; then echo "$PORT $PID $DB"; exit 0; fi
  kill -0 "$PID" 2>/dev/null || break
  sleep 0.1
done
cat "$LOG" >&2
exit 1
