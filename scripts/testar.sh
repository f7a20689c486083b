#!/usr/bin/env bash
# Builds and runs the tests: each run creates its own database and drops it at the end.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/ambiente.sh
dotnet test CalsaLor.sln
