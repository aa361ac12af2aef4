#!/bin/bash
# Installs, as root on Debian, what building, testing and running need. Safe to run again.
set -e
cd "$(dirname "$0")"
packages="mono-devel libgdiplus ca-certificates-mono python3-aiosmtpd openssl"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
