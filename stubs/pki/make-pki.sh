#!/usr/bin/env bash
# Stand-in PKI for the stand-in service (stubs/ApiServer): a CA, a server certificate for
# localhost and 127.0.0.1, and a client certificate, made with the machine's openssl. Its output
# is committed; the client side is also written into src/PQCvpn.Core/Certificates under the names
# APIConfig uses. The service's own PKI replaces all of it.
set -euo pipefail
cd "$(dirname "$0")"
core=../../src/PQCvpn.Core/Certificates
days=36500
key() { openssl genpkey -algorithm EC -pkeyopt ec_paramgen_curve:P-256 -out "$1"; }

key ca.key
openssl req -x509 -new -key ca.key -subj "/CN=PQCvpn Stand-in CA" -days $days -out ca.crt \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"

sign() { # name subject extensions
  key "$1.key"
  openssl req -new -key "$1.key" -subj "$2" -out "$1.csr"
  openssl x509 -req -in "$1.csr" -CA ca.crt -CAkey ca.key -CAcreateserial -days $days -out "$1.crt" \
    -extfile <(printf '%s\n' "$3")
  rm -f "$1.csr" ca.srl
}
sign server "/CN=localhost" "subjectAltName=DNS:localhost,IP:127.0.0.1
extendedKeyUsage=serverAuth"
sign client "/CN=PQCvpn Stand-in Client" "extendedKeyUsage=clientAuth"

mkdir -p "$core"
cat client.crt ca.crt > "$core/restgw_client_full_chain.crt"
cp client.key "$core/restgw_client.key"
cp ca.crt "$core/restgw-ca-chain.crt"
