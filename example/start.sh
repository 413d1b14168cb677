#!/usr/bin/env bash
# The start: builds, then runs the Klaviyo API stand-in, the licence server stand-in and the host example, all on loopback
set -e
cd "$(dirname "$0")/.."
dotnet build KlaviyoConnector.sln
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet run --no-build --project stubs/KlaviyoApi --urls http://127.0.0.1:5100 &
dotnet run --no-build --project stubs/LicenseServer --urls http://127.0.0.1:5200 &
KLAVIYO_API_URL=http://127.0.0.1:5100/api/ KLAVIYO_LICENSE_URL=http://127.0.0.1:5200/ \
    dotnet run --no-build --project example --urls http://127.0.0.1:5000
