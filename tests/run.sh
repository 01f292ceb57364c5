#!/usr/bin/env bash
# Builds everything, starts the stand-ins of stubs/ and runs all the tests through them.
set -euo pipefail
cd "$(dirname "$0")/.."
# NuGet restore must not go through the proxy, so the build comes first.
dotnet build Dralevel.slnx
work=$(mktemp -d)
mkdir "$work/installers"
# The company tenant is the one in AuthManager's Authority; contoso.example is one of its domains.
dotnet stubs/StandIn/bin/Debug/net10.0/StandIn.dll "$work/ca.pem" "$work/installers" \
    00000000-0000-0000-0000-000000000002 contoso.example > "$work/standin.log" 2>&1 &
standin=$!
trap 'kill $standin; rm -rf "$work"' EXIT
for _ in $(seq 100); do grep -q '^listening' "$work/standin.log" && break; sleep 0.1; done
export HTTPS_PROXY="http://127.0.0.1:$(sed -n 's/^listening on //p' "$work/standin.log")"
export NO_PROXY=localhost,127.0.0.1,::1 SSL_CERT_FILE="$work/ca.pem" PATH="$PWD/stubs:$PATH"
export INSTALLER_DIR="$work/installers" POWERSHELL_LOG="$work/powershell.log"
dotnet test Dralevel.slnx --no-build
