#!/usr/bin/env bash
# Starts the tray client with its stand-ins: builds if needed, starts the replacement config/auth/vault server on
# 127.0.0.1, points the program at it (registry SNCConfigHost), registers the USB-modem manager stand-in, then runs
# the program under Xvfb. Options come from the environment: PORT, SD_USER, SD_PASSWORD, ALLOWANCE, OPCO,
# UPDATE_VERSION, UPDATE_MANDATORY, DATA (the server's data folder). Arguments are passed on to the program.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-18080}; SD_USER=${SD_USER:-user@example.com}; SD_PASSWORD=${SD_PASSWORD:-secret}
ALLOWANCE=${ALLOWANCE:-1073741824}; OPCO=${OPCO:-ie}; DATA=${DATA:-$HOME/.syncdrive-server}
export MONO_IOMAP=all
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$HOME/.syncdrive-registry}
bin=bin/Debug/net48
[ -f $bin/SyncDrive.exe ] || dotnet build SyncDrive.slnx -nologo -v q
update=()
[ -n "${UPDATE_VERSION:-}" ] && update=(--update-version "$UPDATE_VERSION" --update-mandatory "${UPDATE_MANDATORY:-0}")
mono stubs/ReplacementServer/bin/Debug/net48/ReplacementServer.exe --port "$PORT" --data "$DATA" \
  --user "$SD_USER" --password "$SD_PASSWORD" --allowance "$ALLOWANCE" --opco "$OPCO" \
  --installer "$PWD/stubs/Installer/bin/Debug/net48/Installer.exe" "${update[@]}" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
key="$MONO_REGISTRY_PATH/LocalMachine/software/jalvaria/syncdrive"
mkdir -p "$key"
value="<value name=\"SNCConfigHost\" type=\"string\">http://127.0.0.1:$PORT/</value>"
if [ -f "$key/values.xml" ]; then
  perl -0pi -e 's|<value name="SNCConfigHost"\s+type="string">[^<]*</value>\s*||; s|</values>|'"$value"'\n</values>|' "$key/values.xml"
else
  printf '<values>\n%s\n</values>\n' "$value" > "$key/values.xml"
fi
sh stubs/ModemManager/register.sh $bin/ModemManager.dll
xvfb-run -a mono $bin/SyncDrive.exe "$@"
