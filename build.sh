#!/usr/bin/env bash
# QuasaRo build and run commands. See README.md.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
XUNIT_VERSION=2.9.3
NUGET_ROOT="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
# WinForms tests need a display: under xvfb-run where it is installed
XVFB_RUN="${XVFB_RUN-$(command -v xvfb-run >/dev/null && echo 'xvfb-run -a')}"

build() {
  dotnet build QuasaRo.sln -c Release -nologo -v q "$@"
}

run_tests() {
  build
  local dll=tests/QuasaRo.Tests/bin/Release/net48/QuasaRo.Tests.dll rc=0 ns
  rm -rf tests/results && mkdir -p tests/results
  # one process per test folder: each starts like a program does (EF configuration, container, config statics)
  # Mono can crash (SIGSEGV) unloading the tests' app domain after they finished, before the results are written:
  # such a folder (killed by a signal, no results file) runs once more; a failed test writes its results and is not run again
  for ns in $(cd tests/QuasaRo.Tests && ls -d */ | tr -d / | grep -v -E '^(bin|obj|results)$'); do
    for attempt in 1 2; do
      local run=0
      timeout 900 ${XVFB_RUN:-} mono "$NUGET_ROOT/xunit.runner.console/$XUNIT_VERSION/tools/net48/xunit.console.exe" "$dll" \
        -noshadow -namespace "QuasaRo.Tests.$ns" -xml "tests/results/$ns.xml" || run=$?
      if [ $run -gt 128 ] && [ ! -f "tests/results/$ns.xml" ] && [ $attempt -eq 1 ]; then
        echo "QuasaRo.Tests.$ns: crashed without results (exit $run), run again"; continue
      fi
      [ $run -eq 0 ] || rc=1
      break
    done
  done
  python3 - tests/results/*.xml <<'PY'
import sys, xml.etree.ElementTree as ET
p = f = s = 0
for path in sys.argv[1:]:
    try:
        root = ET.parse(path).getroot()
    except Exception:
        f += 1; continue
    for a in root.iter('assembly'):
        p += int(a.get('passed', 0)); f += int(a.get('failed', 0)) + int(a.get('errors', 0)); s += int(a.get('skipped', 0))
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
  if [ -n "${QUASARO_ARTIFACTS:-}" ]; then cd "$QUASARO_ARTIFACTS/bin/QuasaRo.Core.Host/release"; else cd 042_QuasaRoCoreHost/bin/Release/net48; fi
  # Mono's C# shell runs the schema update from the host's folder (so the host's assemblies, not the framework's
  # older System.Web.Http, are loaded) with the host's config; the identity tables' data patch (QuasaRo.Web)
  # connects by the config name "Database"
  cp "$(dirname "$(command -v mono)")/../lib/mono/4.5/csharp.exe" schema-update.exe
  cp QuasaRo.Core.Host.exe.config schema-update.exe.config
  mono schema-update.exe -r:System.Configuration -r:QuasaRo.Core.Host.exe -r:QuasaRo.Core.DataAccess.dll \
    -e 'System.Configuration.ConfigurationManager.ConnectionStrings.Add(new System.Configuration.ConnectionStringSettings("Database", System.Environment.GetEnvironmentVariable("CUSTOMCONNSTR_Database"), "System.Data.SqlClient")); new QuasaRo.Core.Host.QuasaRoHostService(); try { if (!QuasaRo.Core.DataAccess.DatabaseSchemeUpdater.UpdateDatabaseScheme()) System.Environment.Exit(1); } catch (System.Exception e) { System.Console.Error.WriteLine(e); System.Environment.Exit(1); }'
  mono QuasaRo.Core.Host.exe -console
}

# Runs the web app (021) under mono-fastcgi-server4 behind nginx until Ctrl+C: builds it, copies the output with
# Global.asax, web.config, Views/web.config, log4net.config and appsettings.json into a run folder
# (QUASARO_WEB_DIR, default /tmp/quasaro-web), starts a fresh SQL Server stand-in unless QUASARO_WEB_DB holds a
# connection string, and serves http://127.0.0.1:QUASARO_WEB_PORT (default 8080); FastCGI on QUASARO_FCGI_PORT (9000).
run_web() {
  local port="${QUASARO_WEB_PORT:-8080}" fcgi_port="${QUASARO_FCGI_PORT:-9000}" dir="${QUASARO_WEB_DIR:-/tmp/quasaro-web}"
  local src=021_QuasaRoUIMvc bindir
  dotnet build "$src/QuasaRo.UI.Mvc.csproj" -c Release -nologo -v q
  if [ -n "${QUASARO_ARTIFACTS:-}" ]; then bindir="$QUASARO_ARTIFACTS/bin/QuasaRo.UI.Mvc/release"; else bindir="$src/bin/Release/net48"; fi
  command -v nginx >/dev/null && command -v fastcgi-mono-server4 >/dev/null || apt-get install -y nginx mono-fastcgi-server4
  rm -rf "$dir" && mkdir -p "$dir/bin" "$dir/App_Data" "$dir/nginx"
  # the DiskStorage folder (web.config: quasaro.core DiskStorage_SavePath)
  mkdir -p "$dir/App_Data/Storage"
  cp -r "$bindir"/. "$dir/bin/"
  cp -r "$src/Global.asax" "$src/web.config" "$src/log4net.config" "$src/appsettings.json" "$src/Views" "$dir/"
  # the areas' views (Areas/<Area>/Views) where MVC looks for them
  cp -r "$src/Areas" "$dir/"
  # the file system is case-sensitive: each view folder and file is also found by its lower-case name (URLs such
  # as /library/search, paths such as ~/views/error/master.cshtml)
  for top in "$dir/Views" "$dir/Areas"; do [ -d "$top" ] || continue; find "$top" -depth | while read -r p; do l="$(dirname "$p")/$(basename "$p" | tr A-Z a-z)"; [ -e "$l" ] || ln -s "$(basename "$p")" "$l"; done; done
  local pids=()
  trap 'kill "${pids[@]}" 2>/dev/null' EXIT
  if [ -z "${QUASARO_WEB_DB:-}" ]; then
    local sql_port sql_pid
    read -r sql_port sql_pid _ < <(stubs/SqlServer/start.sh)
    pids+=("$sql_pid")
    QUASARO_WEB_DB="Data Source=127.0.0.1,$sql_port;Initial Catalog=QuasaRo;User ID=sa;Password=sa;Encrypt=false"
  fi
  # the connection string, the Ghostscript stand-in's folder and the build's binding redirects go into the run folder's web.config
  python3 - "$dir" "$QUASARO_WEB_DB" <<'PY'
import sys, os, re
d, db = sys.argv[1], sys.argv[2]
path = os.path.join(d, "web.config")
text = open(path, encoding="utf-8").read()
text = re.sub(r'(<add name="Database" connectionString=")[^"]*"', lambda m: m.group(1) + db.replace("&", "&amp;") + '"', text)
text = text.replace('"iv:ghostScriptPath" value="stubs/Ghostscript"', '"iv:ghostScriptPath" value="%s"' % os.path.abspath("stubs/Ghostscript"))
# the setup wizard saves web.config with ConfigurationSaveMode.Minimal, which under Mono drops the settings of a section
# machine.config also has (appSettings) unless they changed in that save; kept in appSettings.config (configSource)
# they stay, as that save does not write an unchanged section's file
m = re.search(r"^  <appSettings>.*?</appSettings>\n", text, re.S | re.M)
open(os.path.join(d, "appSettings.config"), "w", encoding="utf-8").write(m.group(0).lstrip())
text = text.replace(m.group(0), '  <appSettings configSource="appSettings.config" />\n')
# more connection strings from the environment: QUASARO_WEB_CONN_<name>=<connection string> (e.g. Search)
for key in sorted(k for k in os.environ if k.startswith("QUASARO_WEB_CONN_")):
    add = '<add name="%s" connectionString="%s" />' % (key[17:], os.environ[key].replace("&", "&amp;").replace('"', "&quot;"))
    text = text.replace("</connectionStrings>", "  " + add + "\n  </connectionStrings>", 1)
redirects = os.path.join(d, "bin", "QuasaRo.UI.Mvc.dll.config")
if os.path.exists(redirects):
    m = re.search(r"<runtime>.*</runtime>", open(redirects, encoding="utf-8").read(), re.S)
    if m:
        text = text.replace("</configuration>", "  " + m.group(0) + "\n</configuration>")
open(path, "w", encoding="utf-8").write(text)
PY
  # https beside http on QUASARO_WEB_HTTPS_PORT (default 8443) with a self-signed certificate made here: the OAuth
  # token endpoint (/apiv2/oauth/token) answers only over https; nginx passes HTTPS=on to FastCGI (fastcgi_params)
  local https_port="${QUASARO_WEB_HTTPS_PORT:-8443}"
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=127.0.0.1 -keyout "$dir/nginx/key.pem" -out "$dir/nginx/cert.pem" 2>/dev/null
  cat > "$dir/nginx/nginx.conf" <<CONF
worker_processes 1;
pid $dir/nginx/nginx.pid;
error_log $dir/nginx/error.log;
events { worker_connections 64; }
http {
  access_log $dir/nginx/access.log;
  client_body_temp_path $dir/nginx/body;
  fastcgi_temp_path $dir/nginx/fastcgi;
  proxy_temp_path $dir/nginx/proxy;
  uwsgi_temp_path $dir/nginx/uwsgi;
  scgi_temp_path $dir/nginx/scgi;
  client_max_body_size 2g;
  # the UI's scripts send the anti-forgery pair in the header __ApiRequestVerificationToken
  underscores_in_headers on;
  server {
    listen 127.0.0.1:$port;
    listen 127.0.0.1:$https_port ssl;
    ssl_certificate $dir/nginx/cert.pem;
    ssl_certificate_key $dir/nginx/key.pem;
    root $dir;
    location / {
      fastcgi_pass 127.0.0.1:$fcgi_port;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SERVER_NAME \$host;
      fastcgi_param HTTP_HOST \$http_host;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
  # Mono's System.Web takes an inotify instance per watched folder (web.config, bin, each compiled view's folder): at the
  # user's limit (128, shared by every app) the watcher throws and the app ends; Mono's polling watcher takes none
  MONO_MANAGED_WATCHER=1 fastcgi-mono-server4 /applications=/:"$dir" /socket=tcp:127.0.0.1:"$fcgi_port" /logfile="$dir/nginx/fastcgi.log" /loglevels=Standard &
  pids+=($!)
  nginx -c "$dir/nginx/nginx.conf" -g 'daemon off;' &
  pids+=($!)
  echo "QuasaRo web app: http://127.0.0.1:$port/  (run folder $dir)"
  echo "QuasaRo web app (https, self-signed): https://127.0.0.1:$https_port/"
  wait
}

# Runs the Excel importer (002) on a sheet, with a path from where the script was called:
#   ./build.sh import media|metadata <sheet.xlsx> [max rows] [api url client identity client password]
# The login, when given, is kept in the user's settings; the web app (021) must answer at the api url.
run_import() {
  local start="$OLDPWD"
  dotnet build 002_ExcelMediaImporter/ExcelMediaImporter.csproj -c Release -nologo -v q
  local dir="$PWD/002_ExcelMediaImporter/bin/Release/net48"
  if [ -n "${QUASARO_ARTIFACTS:-}" ]; then dir="$QUASARO_ARTIFACTS/bin/ExcelMediaImporter/release"; fi
  cd "$start"
  mono "$dir/ExcelMediaImporter.exe" "$@"
}

# Runs the installer's example host (examples/InstallHost, 051): builds it and the core host (042), starts a fresh
# SQL Server stand-in and runs each installer cmdlet as the Deployment Center's scripts would (core files into
# QUASARO_INSTALL_DIR/Cores/Demo, default /tmp/quasaro-install, its config, the database schema, the client identity,
# the global role), then shows a wizard page (under xvfb-run where it is installed).
run_install() {
  local dir="${QUASARO_INSTALL_DIR:-/tmp/quasaro-install}" exe=examples/InstallHost/bin/Release/net48/InstallHost.exe core=042_QuasaRoCoreHost/bin/Release/net48 port pid
  dotnet build examples/InstallHost/InstallHost.csproj -c Release -nologo -v q
  dotnet build 042_QuasaRoCoreHost/QuasaRo.Core.Host.csproj -c Release -nologo -v q
  if [ -n "${QUASARO_ARTIFACTS:-}" ]; then exe="$QUASARO_ARTIFACTS/bin/InstallHost/release/InstallHost.exe" core="$QUASARO_ARTIFACTS/bin/QuasaRo.Core.Host/release"; fi
  read -r port pid _ < <(stubs/SqlServer/start.sh)
  trap "kill $pid" EXIT
  ${XVFB_RUN:-} mono "$exe" "127.0.0.1,$port" "$core" 005_QuasaRoCoreDataAccess/src/script "$dir"
}

# Runs the SDK example (examples/SdkExample) against a running web app, with a path from where the script was called:
#   ./build.sh sdk-example <api url> <client identity> <client password> <file> [vault name]
# e.g. ./build.sh sdk-example https://127.0.0.1:8443/apiv2/ iv4sdk <the SDK password given at setup> photo.jpg
run_sdk_example() {
  local start="$OLDPWD"
  dotnet build examples/SdkExample/SdkExample.csproj -c Release -nologo -v q
  local dir="$PWD/examples/SdkExample/bin/Release/net48"
  if [ -n "${QUASARO_ARTIFACTS:-}" ]; then dir="$QUASARO_ARTIFACTS/bin/SdkExample/release"; fi
  # the self-signed certificate of ./build.sh web's run folder is trusted (QUASARO_TRUST_CERT)
  local cert="${QUASARO_WEB_DIR:-/tmp/quasaro-web}/nginx/cert.pem"
  [ -n "${QUASARO_TRUST_CERT:-}" ] || [ ! -f "$cert" ] || export QUASARO_TRUST_CERT="$cert"
  cd "$start"
  mono "$dir/SdkExample.exe" "$@"
}

# Runs the CMS add-on's example host (examples/CmsHost, 017/009) against a running, set-up web app (./build.sh web):
#   ./build.sh cms [web app url, default https://127.0.0.1:QUASARO_WEB_HTTPS_PORT/ (its self-signed certificate is accepted)]
# with QUASARO_SDK_SECRET the password of the SDK client identity iv4sdk given in the web app's setup and
# QUASARO_CMS_EDITOR the signed-in CMS editor (default admin); the CMS site folder is QUASARO_CMS_DIR (/tmp/quasaro-cms).
run_cms() {
  local url="${1:-https://127.0.0.1:${QUASARO_WEB_HTTPS_PORT:-8443}/}" exe=examples/CmsHost/bin/Release/net48/CmsHost.exe
  dotnet build examples/CmsHost/CmsHost.csproj -c Release -nologo -v q
  if [ -n "${QUASARO_ARTIFACTS:-}" ]; then exe="$QUASARO_ARTIFACTS/bin/CmsHost/release/CmsHost.exe"; fi
  mono "$exe" "$url" iv4sdk "${QUASARO_SDK_SECRET:?set QUASARO_SDK_SECRET to the iv4sdk password of the web app setup}" "${QUASARO_CMS_EDITOR:-admin}" 017_QuasaRoEPiServer/module "${QUASARO_CMS_DIR:-/tmp/quasaro-cms}"
}

case "${1:-build}" in
  build) build ;;
  test) run_tests ;;
  core) run_core ;;
  import) shift; run_import "$@" ;;
  sdk-example) shift; run_sdk_example "$@" ;;
  web) run_web ;;
  install) run_install ;;
  cms) shift; run_cms "$@" ;;
  *) echo "usage: $0 [build|test|core|web]" >&2; exit 2 ;;
esac
