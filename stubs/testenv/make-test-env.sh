#!/bin/bash
# Test environment for the suite's tests and runs, not part of the product:
# a small test CA made with openssl (a root, a signer and a revoked certificate whose CRL and OCSP
# addresses point at the local stand-in servers of servers.sh), and SoftHSM tokens that stand in
# for the user's USB token. Usage: make-test-env.sh OUTDIR
set -e
OUT=${1:?usage: make-test-env.sh OUTDIR}
LIB=${SOFTHSM_LIB:-/usr/lib/softhsm/libsofthsm2.so}
mkdir -p "$OUT/www" "$OUT/tokens" "$OUT/newcerts"
cd "$OUT"
OUT=$(pwd)
: > index.txt; echo 1000 > serial; echo 1000 > crlnumber
cat > ca.cnf <<CNF
[ca]
default_ca = CA_default
[CA_default]
dir = .
database = index.txt
new_certs_dir = newcerts
certificate = ca.crt
private_key = ca.key
serial = serial
crlnumber = crlnumber
default_md = sha256
default_days = 3650
default_crl_days = 3650
policy = policy_any
unique_subject = no
[policy_any]
countryName = optional
localityName = optional
organizationName = optional
commonName = supplied
serialNumber = optional
[usr]
basicConstraints = CA:false
keyUsage = critical, digitalSignature, nonRepudiation
extendedKeyUsage = emailProtection, clientAuth
crlDistributionPoints = URI:http://127.0.0.1:18080/ca.crl
authorityInfoAccess = OCSP;URI:http://127.0.0.1:18081, caIssuers;URI:http://127.0.0.1:18080/ca.crt
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
CNF
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -sha256 \
  -subj "/C=AR/O=Elrelia Test/CN=Elrelia Test Root CA" \
  -addext "basicConstraints=critical,CA:true" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
openssl x509 -in ca.crt -outform der -out ca.der
cp ca.der www/ca.crt

issue() { # name, subject
  # Mono's certificate store keeps the numbers of a key padded to full length, and its X509Certificate2 drops a
  # key whose number then starts with a zero byte (HasPrivateKey false): draw again until none is short.
  until openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$1.key" 2>/dev/null &&
    openssl rsa -in "$1.key" -outform der -traditional 2>/dev/null | openssl asn1parse -inform der |
    awk '/INTEGER/ { n++; v = $0; sub(/.*:/, "", v); if (n > 3 && length(v) < (n == 4 ? 512 : 256)) short = 1 } END { exit short }'
  do :; done
  openssl req -new -key "$1.key" -subj "$2" -out "$1.csr"
  openssl ca -batch -config ca.cnf -extensions usr -preserveDN -notext -in "$1.csr" -out "$1.crt" 2>/dev/null
  openssl x509 -in "$1.crt" -outform der -out "$1.der"
  openssl pkcs12 -export -inkey "$1.key" -in "$1.crt" -certfile ca.crt -name "$1" -passout pass:1234 \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$1.p12"
}
issue signer "/C=AR/L=Buenos Aires/O=Elrelia Test/CN=Test Signer/serialNumber=CUIT 20123456789"
issue other "/C=AR/L=Cordoba/O=Elrelia Test/CN=Other Signer/serialNumber=CUIT 20987654321"
issue revoked "/C=AR/L=Rosario/O=Elrelia Test/CN=Revoked Signer/serialNumber=CUIT 20555555555"
openssl ca -config ca.cnf -revoke revoked.crt 2>/dev/null
openssl ca -config ca.cnf -gencrl -out ca.crl.pem 2>/dev/null
openssl crl -in ca.crl.pem -outform der -out www/ca.crl

cat > softhsm2.conf <<CNF
directories.tokendir = $OUT/tokens
objectstore.backend = file
log.level = ERROR
slots.removable = false
CNF
export SOFTHSM2_CONF=$OUT/softhsm2.conf
softhsm2-util --init-token --free --label ElreliaTest --pin 1234 --so-pin 123456 >/dev/null
softhsm2-util --init-token --free --label ElreliaEnroll --pin 1234 --so-pin 123456 >/dev/null
put() { # name, id, label
  softhsm2-util --import "$1.key" --token ElreliaTest --label "$3" --id "$2" --pin 1234 >/dev/null
  pkcs11-tool --module "$LIB" --token-label ElreliaTest --login --pin 1234 \
    --write-object "$1.der" --type cert --id "$2" --label "$3" >/dev/null
}
put signer 01 "Elrelia Signer"
put other 02 "Elrelia Other"
echo "test environment in $OUT (SOFTHSM2_CONF=$OUT/softhsm2.conf)"
