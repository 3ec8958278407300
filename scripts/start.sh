#!/usr/bin/env bash
# Arranca StockIDAPI (http://localhost:5000) con Firebird en marcha y la base creada.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/firebird.sh /var/lib/firebird/3.0/data/stockid.fdb
cd WelneRio/src
exec dotnet run
