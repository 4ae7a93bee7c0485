#!/usr/bin/env bash
# Makes a certificate for localhost that the Zalnomex stand-in's OpenID provider serves over https,
# and makes the machine (and Mono) trust it. Runs once; later runs keep the certificate.
set -euo pipefail
dir=/etc/zalnomex-stub
if [ ! -f "$dir/localhost.pvk" ]; then
  mkdir -p "$dir"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
  openssl rsa -in "$dir/localhost.key" -outform PVK -pvk-none -out "$dir/localhost.pvk" 2>/dev/null
fi
cp "$dir/localhost.crt" /usr/local/share/ca-certificates/zalnomex-stub-localhost.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
