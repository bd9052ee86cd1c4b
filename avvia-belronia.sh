#!/bin/sh
# Avvia BelroNia.exe con mono come lo avvia il suo utente: dalla cartella della build, accanto
# a versione.json, all'agente stand-in (stubs/asso-agent.mjs) e a node.exe, che qui punta al
# Node.js della macchina. Gli argomenti passano a BelroNia.exe (per esempio /silenzioso).
set -e
cd "$(dirname "$0")"
dotnet build 001_belronia -v q -nologo >&2
cartella=001_belronia/bin/Debug/net48
cp stubs/asso-agent.mjs "$cartella/"
ln -sf "$(command -v node)" "$cartella/node.exe"
cd "$cartella"
exec mono BelroNia.exe "$@"
