#!/usr/bin/env bash
# Stand-in for the DrareTor Studio update server: builds a static update feed that the Studio's
# StudioUpdateService reads ({feed}/{channel}.json, a signed StudioUpdateEnvelope, plus the installer).
# The signing key pair is a test pair made here; update-signing-key.pem is its public half, which the
# Studio reads beside its executable. Serve www/ with any static server on 127.0.0.1, e.g.
#   python3 -m http.server 8765 --bind 127.0.0.1 --directory stubs/studio-update-feed/www
# Usage: make-feed.sh <channel> <version> <installer-file> [--tamper]
#   --tamper changes the signed payload after signing, so the Studio must refuse the feed.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
channel="$1" version="$2" installer="$3" tamper="${4:-}"
www="$here/www"
mkdir -p "$www"
[ -f "$here/update-signing-private.pem" ] || openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$here/update-signing-private.pem" 2>/dev/null
openssl pkey -in "$here/update-signing-private.pem" -pubout -out "$here/update-signing-key.pem"
name="$(basename "$installer")"
cp "$installer" "$www/$name"
sha256="$(sha256sum "$www/$name" | cut -c1-64)"
size="$(stat -c %s "$www/$name")"
manifest="$(mktemp)"
printf '{"schemaVersion":1,"product":"DrareTor Studio","channel":"%s","version":"%s","installerUrl":"%s","installerSha256":"%s","installerSizeBytes":%s,"publishedAtUtc":"%s"}' \
  "$channel" "$version" "$name" "$sha256" "$size" "$(date -u +%Y-%m-%dT%H:%M:%SZ)" > "$manifest"
signature="$(openssl dgst -sha256 -sign "$here/update-signing-private.pem" "$manifest" | base64 -w0)"
[ "$tamper" = "--tamper" ] && sed -i 's/"installerSizeBytes":/"isRequired":true,"installerSizeBytes":/' "$manifest"
printf '{"schemaVersion":1,"algorithm":"RS256","payload":"%s","signature":"%s"}\n' "$(base64 -w0 "$manifest")" "$signature" > "$www/$channel.json"
rm -f "$manifest"
echo "$www/$channel.json: $channel $version, $name ($size bytes, sha256 $sha256)"
