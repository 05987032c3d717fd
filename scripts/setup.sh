#!/bin/bash
# Installs the Debian packages the program needs to build, run and be tested here.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y --no-install-recommends mono-complete mono-fastcgi-server4 nginx-light mariadb-server mariadb-client curl
