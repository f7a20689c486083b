#!/usr/bin/env bash
# Starts the API on http://127.0.0.1:5080 over the local PostgreSQL database.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/ambiente.sh
exec dotnet run --project src --urls http://127.0.0.1:5080
