#!/usr/bin/env bash
# Builds the solution and runs every test, with the stand-ins' environment from stubs/env.sh.
set -euo pipefail
cd "$(dirname "$0")/.."
. stubs/env.sh
dotnet test Dalneto.sln "$@"
