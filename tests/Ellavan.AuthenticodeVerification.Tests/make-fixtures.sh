#!/usr/bin/env bash
# Makes the tests' signed files and the trust store that the wintrust stand-in reads:
#   make-fixtures.sh <PE file to sign> <output folder>
# root1 is trusted and has a CRL that revokes the leaf "revoked"; root2 is trusted with no CRL;
# root3 is not trusted. Each root issues its own signing and timestamping certificates.
set -euo pipefail
pe=$(realpath "$1"); mkdir -p "$2"; cd "$2"

root() {
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.pem" -subj "/CN=$1" -days 3650 \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
}
# issue <name> <root> <extended key usage>: the certificate file holds the chain up to the root.
issue() {
  openssl req -newkey rsa:2048 -nodes -keyout "$1.key" -subj "/CN=$1" -out "$1.csr" 2>/dev/null
  openssl x509 -req -in "$1.csr" -CA "$2.pem" -CAkey "$2.key" -CAcreateserial -days 3650 \
    -extfile <(echo "extendedKeyUsage=critical,$3") -out "$1.pem" 2>/dev/null
  cat "$2.pem" >> "$1.pem"
}
# sign <output> <signer> [<timestamp authority>]
sign() {
  local timestamp=()
  [ -z "${3:-}" ] || timestamp=(-TSA-certs "$3.pem" -TSA-key "$3.key" -TSA-time "$(date +%s)")
  osslsigncode sign -certs "$2.pem" -key "$2.key" "${timestamp[@]}" -in "$pe" -out "$1" >/dev/null
}

for name in root1 root2 root3; do root $name; done
issue signer root1 codeSigning; issue revoked root1 codeSigning; issue tsa1 root1 timeStamping
issue nocrl root2 codeSigning; issue tsa2 root2 timeStamping
issue untrusted root3 codeSigning

printf '[ca]\ndefault_ca=root1\n[root1]\ndatabase=index.txt\ndefault_md=sha256\ndefault_crl_days=30\n' > ca.cnf
: > index.txt
openssl ca -config ca.cnf -keyfile root1.key -cert root1.pem -revoke revoked.pem 2>/dev/null
openssl ca -config ca.cnf -keyfile root1.key -cert root1.pem -gencrl -out root1.crl 2>/dev/null
cat root1.pem root2.pem root1.crl > store.pem

sign timestamped.dll signer tsa1
sign untimestamped.dll signer
sign revoked.dll revoked tsa1
sign nocrl.dll nocrl tsa2
sign untrusted.dll untrusted
