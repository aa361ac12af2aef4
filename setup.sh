#!/bin/bash
# Installs, as root on Debian, what building, testing and running need. Safe to run again.
set -e
packages="mono-devel libgdiplus ca-certificates-mono python3-aiosmtpd openssl"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
# The local SMTP stand-in's certificate: self-signed for localhost, made once for the machine and
# trusted by it and by Mono.
crt=/usr/local/share/ca-certificates/qrcode-sender-localhost.crt
key=/etc/ssl/private/qrcode-sender-localhost.key
if [ ! -f $crt ] || [ ! -f $key ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout $key -out $crt \
        -subj /CN=localhost -addext "subjectAltName=DNS:localhost,IP:127.0.0.1"
    update-ca-certificates
fi
