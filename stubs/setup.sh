#!/bin/sh
# Prepares a Debian machine (as root; safe to run again) for RALDAREN under Mono with the stand-ins of stubs/:
# Mono, a self-signed certificate for the panel stand-in trusted by the system and by Mono, and config-panel.example -> 127.0.0.1.
set -e
if ! command -v mono >/dev/null || [ ! -e /etc/ca-certificates/update.d/mono-keystore ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete ca-certificates-mono
fi
crt=/usr/local/share/ca-certificates/config-panel.example.crt key=/etc/ssl/private/config-panel.example.key
if [ ! -s "$crt" ] || [ ! -s "$key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=config-panel.example \
    -addext subjectAltName=DNS:config-panel.example -keyout "$key" -out "$crt"
  update-ca-certificates
fi
grep -q '[[:space:]]config-panel\.example$' /etc/hosts || echo '127.0.0.1 config-panel.example' >> /etc/hosts
