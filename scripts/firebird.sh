#!/usr/bin/env bash
# Instala (paquetes de Debian) y arranca el servidor Firebird 3 sin systemd, deja en SYSDBA la
# contraseña que nombra appsettings.json y crea la base con Database/schema.sql si no existe.
# Uso: bash scripts/firebird.sh RUTA.FDB [--recreate]
set -euo pipefail
cd "$(dirname "$0")/.."
DB="$1"
PASSWORD=masterkey # Database:Password de appsettings.json

if [ ! -x /usr/sbin/fbguard ] || ! command -v isql-fb >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq firebird3.0-server firebird3.0-utils >/dev/null
fi

if ! pgrep -x fbguard >/dev/null; then
  mkdir -p /run/firebird3.0
  chown firebird:firebird /run/firebird3.0
  runuser -u firebird -- /usr/sbin/fbguard -daemon -forever
fi
for _ in $(seq 1 30); do (echo >/dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done

. /etc/firebird/3.0/SYSDBA.password
if [ "$ISC_PASSWORD" != "$PASSWORD" ]; then
  gsec -user SYSDBA -password "$ISC_PASSWORD" -modify SYSDBA -pw "$PASSWORD"
  sed -i "s/^ISC_PASSWORD=.*/ISC_PASSWORD=\"$PASSWORD\"/" /etc/firebird/3.0/SYSDBA.password
fi

if [ "${2:-}" = "--recreate" ] && [ -f "$DB" ]; then
  echo "DROP DATABASE;" | isql-fb -q -user SYSDBA -password "$PASSWORD" "localhost:$DB"
fi
if [ ! -f "$DB" ]; then
  echo "CREATE DATABASE 'localhost:$DB' USER 'SYSDBA' PASSWORD '$PASSWORD' DEFAULT CHARACTER SET ISO8859_1;" | isql-fb -q
  isql-fb -q -user SYSDBA -password "$PASSWORD" -i WelneRio/src/Database/schema.sql "localhost:$DB"
  echo "Base de datos creada: $DB"
fi
