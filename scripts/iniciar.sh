#!/usr/bin/env bash
# Starts PostgreSQL, the SMTP server and the stand-ins, then the API on http://127.0.0.1:5080.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/ambiente.sh
echo "API em http://127.0.0.1:5080"
dotnet run --project src --urls http://127.0.0.1:5080
