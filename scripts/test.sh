#!/usr/bin/env bash
# Desde un checkout limpio: instala y arranca Firebird, recrea la base de pruebas, compila la
# solución (API, pruebas, stand-in del cloud y Manager), arranca el stand-in de SelteLor.Cloud
# en loopback y corre las pruebas.
set -euo pipefail
cd "$(dirname "$0")/.."

export STOCKID_TEST_DB=/var/lib/firebird/3.0/data/stockid-test.fdb
export STOCKID_CLOUD_URL=http://127.0.0.1:5080

bash scripts/firebird.sh "$STOCKID_TEST_DB" --recreate
dotnet build StockID.slnx

(cd stubs/SelteLorCloud && exec dotnet run --no-build --urls "$STOCKID_CLOUD_URL") > /tmp/selte-lor-cloud.log 2>&1 &
STUB=$!
trap 'kill $STUB 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do (echo >/dev/tcp/127.0.0.1/5080) 2>/dev/null && break; sleep 1; done

dotnet test StockID.slnx --no-build
