#!/usr/bin/env bash
# Start command: ./almera.sh COMMAND  (HELP, ENVIAR-NFE-EMITIDAS, ENVIAR-NFCE-EMITIDAS,
# BAIXAR-NFE-DESTINADAS, BAIXAR-CTE-DESTINADAS). Prepares the local Firebird, starts the stand-in
# in stubs/ when it is not running, builds the program, writes its INI for this machine when it is
# missing and runs it, returning its exit code.
set -euo pipefail

raiz="$(cd "$(dirname "$0")" && pwd)"
export ALMERA_STUB_PORTA="${ALMERA_STUB_PORTA:-8790}"
export ALMERA_STUB_DADOS="${ALMERA_STUB_DADOS:-$raiz/.run/stub}"
export PLUG_EMAIL="${PLUG_EMAIL:-almera@example.com}" PLUG_SENHA="${PLUG_SENHA:-senha-local}"
dados="${ALMERA_DADOS:-/var/lib/firebird/3.0/data/almera}"
stub="http://127.0.0.1:$ALMERA_STUB_PORTA"

"$raiz/scripts/firebird.sh"

# The stand-in's certificate for the Dravavan-Controle endpoint, trusted by the program's process.
cert="$ALMERA_STUB_DADOS/controle"
if [ ! -f "$cert.key" ]; then
  mkdir -p "$ALMERA_STUB_DADOS"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=api.relatorios.example" \
    -addext "subjectAltName=DNS:api.relatorios.example" -keyout "$cert.key" -out "$cert.crt" 2>/dev/null
fi

pid="$ALMERA_STUB_DADOS/servidor.pid"
if ! { [ -f "$pid" ] && kill -0 "$(cat "$pid")" 2>/dev/null; }; then
  if (echo >"/dev/tcp/127.0.0.1/$ALMERA_STUB_PORTA") 2>/dev/null; then
    echo "porta $ALMERA_STUB_PORTA ocupada por outro processo (o stand-in de outra cópia?): encerre-o ou use ALMERA_STUB_PORTA" >&2
    exit 1
  fi
  mkdir -p "$ALMERA_STUB_DADOS"
  nohup python3 "$raiz/stubs/servidor.py" >>"$ALMERA_STUB_DADOS/servidor.log" 2>&1 &
  echo $! >"$pid"
  for _ in $(seq 50); do (echo >"/dev/tcp/127.0.0.1/$ALMERA_STUB_PORTA") 2>/dev/null && break; sleep 0.2; done
fi

mkdir -p "$raiz/.run"
if ! dotnet build "$raiz/src/AlmeRa.csproj" -c Release -nologo -v q >"$raiz/.run/build.log" 2>&1; then
  cat "$raiz/.run/build.log" >&2
  exit 1
fi
saida="$raiz/src/bin/Release/net10.0"

if [ ! -f "$saida/AlmeRa.ini" ] || ! grep -q '^USUARIO=' "$saida/AlmeRa.ini"; then
  cat >"$saida/AlmeRa.ini" <<INI
[ESIST]
SERVIDOR=localhost
BANCO=$dados/ESIST.FDB
USUARIO=SYSDBA
SENHA=masterkey

[CAFISIST]
SERVIDOR=localhost
BANCO=$dados/CAFISIST.FDB
USUARIO=SYSDBA
SENHA=masterkey

[DBARQUIVOS]
SERVIDOR=localhost
PASTA=$dados/dbarquivos
USUARIO=SYSDBA
SENHA=masterkey

[API]
URL=$stub
EMAIL=$PLUG_EMAIL
SENHA=$PLUG_SENHA
CNPJ=${ALMERA_CNPJ:-11222333000181}
INI
fi

# Dravavan-Controle keeps its fixed endpoint: the proxy of this process leads it to the stand-in,
# whose certificate this process trusts beside the system's.
SSL_CERT_FILE="$cert.crt" HTTP_PROXY="$stub" HTTPS_PROXY="$stub" NO_PROXY= exec dotnet "$saida/AlmeRa.dll" "$@"
