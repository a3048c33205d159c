#!/usr/bin/env bash
# Installs what the program and its tests need on this machine (Debian and npm packages). Once per machine.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete mono-fastcgi-server4 nginx-light mariadb-server curl openssl >/dev/null
npm install --prefix "$ROOT/stubs" --no-audit --no-fund --loglevel=error
