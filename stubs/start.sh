#!/bin/sh
# Starts the stand-in printers, the print server stand-in (stubs/PrintServer, port $PA3_SERVER_PORT,
# default 8931) and the service in front, pointed at the stand-in through its proxy setting: the
# settings file's proxy fields name the stand-in's loopback port. Ctrl+C stops the service, then the
# stand-in.
set -e
cd "$(dirname "$0")/.."
port=${PA3_SERVER_PORT:-8931}

stubs/printers.sh >/dev/null
dotnet build -v q -nologo src >/dev/null
dotnet build -v q -nologo stubs/PrintServer >/dev/null

mono stubs/PrintServer/bin/Debug/net48/PrintServer.exe "$port" > /tmp/pa3-print-server.log 2>&1 &
server=$!
trap 'kill $server' EXIT

settings=${XDG_DATA_HOME:-$HOME/.local/share}/PELDERIX/PrintAgent3/settings.json
python3 - "$settings" "$port" <<'PY'
import json, os, socket, sys
path, port = sys.argv[1], sys.argv[2]
settings = json.load(open(path)) if os.path.exists(path) else {"AgentName": socket.gethostname()}
settings.update(HasProxy=True, ProxyServer="127.0.0.1", ProxyPort=port)
os.makedirs(os.path.dirname(path), exist_ok=True)
json.dump(settings, open(path, "w"), indent=2)
PY

mono src/bin/Debug/net48/PrintAgent3.exe
