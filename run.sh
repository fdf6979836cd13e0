#!/usr/bin/env bash
# Installs and starts the Azure Blob Storage emulator (Azurite) on 127.0.0.1, then builds and runs
# the tests (./run.sh test) or starts the example site (./run.sh example), and stops the emulator
# when that ends.
set -euo pipefail
cd "$(dirname "$0")"
npm ci --no-audit --no-fund
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --inMemoryPersistence --disableTelemetry --silent &
azurite=$!
trap 'kill $azurite' EXIT
until (echo > /dev/tcp/127.0.0.1/10000) 2>/dev/null; do kill -0 $azurite; sleep 0.2; done
case "${1:-test}" in
  test) dotnet build example && dotnet test tests ;;
  example) dotnet run --project example ;;
  *) echo "usage: $0 [test|example]" >&2; exit 2 ;;
esac
