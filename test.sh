#!/usr/bin/env bash
# Builds the plug-in, the stand-ins and the tests, and runs the tests under Mono.
# Installs what is missing: Mono from Debian's packages, s3rver from npm.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
(cd stubs && npm ci --no-audit --no-fund)
dotnet test tests/RalvoRio.Tests.csproj
