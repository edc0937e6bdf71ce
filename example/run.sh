#!/bin/sh
# Starts the stand-in ad server on 127.0.0.1:PORT, runs the example against it, then stops the server.
# Usage: sh example/run.sh [SECONDS] [DATA_FOLDER] [PORT]
cd "$(dirname "$0")/.." || exit 1
SECONDS_TO_RUN=${1:-12}
DATA=${2:-example-data}
PORT=${3:-8085}
dotnet build example -v q --nologo && dotnet build stubs/AdServer -v q --nologo || exit 1
dotnet stubs/AdServer/bin/Debug/net10.0/AdServer.dll "$PORT" stubs/AdServer/settings.json &
SERVER=$!
sleep 1
dotnet example/bin/Debug/net10.0/Example.dll "http://127.0.0.1:$PORT/" "$SECONDS_TO_RUN" "$DATA"
kill $SERVER
