#!/usr/bin/env bash
# Installs what the program and its tests need on this machine (Debian and npm packages). Once per machine.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete mono-fastcgi-server4 nginx-light mariadb-server curl >/dev/null
