#!/bin/bash
# Starts the Services Manager's service on the stand-ins: lays site.json, settings.json and
# octobot/ under CommonApplicationData/OCTOPUS (Mono: /usr/share/OCTOPUS), serves the registry
# stand-in on loopback and starts the service with mono-service.
set -e
ici=$(cd "$(dirname "$0")" && pwd)
base=/usr/share/OCTOPUS
port=${PORT:-8790}
exe="$ici/../src/bin/Debug/net48/OctopusServices.exe"

dotnet build -nologo -v q "$ici/../src/OctopusServices.csproj"
mkdir -p "$base/services" "$base/octobot/llama" "$base/octobot/whisper"
echo "{\"path\": \"$ici/site\", \"core\": \"2026.7.3\", \"channel\": \"stable\", \"client_id\": \"demo\", \"php\": \"$(command -v php)\"}" > "$base/site.json"
echo "{\"registry\": \"http://127.0.0.1:$port\", \"check_minutes\": 5, \"auto_update\": false}" > "$base/services/settings.json"
cp "$ici/octobot/llama-server.exe" "$base/octobot/llama/"
cp "$ici/octobot/whisper-server.exe" "$base/octobot/whisper/"
touch "$base/octobot/modele.gguf" "$base/octobot/voix.bin"

python3 -m http.server "$port" --bind 127.0.0.1 --directory "$ici/registry" > "$base/services/registry.log" 2>&1 &
echo $! > "$base/services/registry.pid"
mono-service -l:"$base/services/service.lock" "$exe" --service
echo "Service started; registry on http://127.0.0.1:$port"
