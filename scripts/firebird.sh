#!/usr/bin/env bash
# Prepares the local Firebird for AlmeRa: installs Debian's firebird3.0-server when missing, sets
# SYSDBA's password to the one almera.sh writes into the INI (masterkey), starts the server when it
# is not running and creates ESIST, CAFISIST and this month's DBARQUIVOS from src/Database/Schema
# when they are missing. Databases go to ALMERA_DADOS (default /var/lib/firebird/3.0/data/almera).
set -euo pipefail

raiz="$(cd "$(dirname "$0")/.." && pwd)"
dados="${ALMERA_DADOS:-/var/lib/firebird/3.0/data/almera}"
senha_arquivo=/etc/firebird/3.0/SYSDBA.password

if ! command -v isql-fb >/dev/null || [ ! -x /usr/sbin/fbguard ]; then
  echo "firebird: instalando firebird3.0-server" >&2
  apt-get update -qq >/dev/null
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq firebird3.0-server >/dev/null
fi

if ! grep -q '^ISC_PASSWORD="masterkey"' "$senha_arquivo" 2>/dev/null; then
  # The security database only takes the change locally, with the server stopped.
  /etc/init.d/firebird3.0 stop >/dev/null 2>&1 || true
  echo "alter user SYSDBA password 'masterkey';" | isql-fb -q -user SYSDBA /var/lib/firebird/3.0/system/security3.fdb
  sed -i 's/^ISC_PASSWORD=.*/ISC_PASSWORD="masterkey"/' "$senha_arquivo"
fi

if ! pidof fbguard >/dev/null; then
  /etc/init.d/firebird3.0 start >/dev/null
  for _ in $(seq 50); do (echo >/dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 0.2; done
fi

criar() { # arquivo schema
  [ -f "$1" ] && return 0
  { echo "CREATE DATABASE 'localhost:$1' USER 'SYSDBA' PASSWORD 'masterkey' DEFAULT CHARACTER SET ISO8859_1;"
    cat "$2"; } | isql-fb -q -bail
  echo "firebird: criado $1" >&2
}

mkdir -p "$dados/dbarquivos"
chown -R firebird:firebird "$dados"
criar "$dados/ESIST.FDB" "$raiz/src/Database/Schema/ESIST.sql"
criar "$dados/CAFISIST.FDB" "$raiz/src/Database/Schema/CAFISIST.sql"
criar "$dados/dbarquivos/DBARQUIVOS_$(date +%Y%m).FDB" "$raiz/src/Database/Schema/DBARQUIVOS.sql"
