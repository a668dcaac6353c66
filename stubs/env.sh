# Stand-in environment, sourced by tests/run.sh and the README's run command.
# Makes (once) a local CA and a certificate for 127.0.0.1/localhost that the stand-ins' HTTPS
# servers present, and trusts that CA for this shell through SSL_CERT_FILE.
STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export WELVIFEN_STUBS="$STUBS"
export WELVIFEN_STUB_STATE="${WELVIFEN_STUB_STATE:-$STUBS/.run}"
mkdir -p "$WELVIFEN_STUB_STATE"
if [ ! -s "$WELVIFEN_STUB_STATE/server.pem" ]; then
  (
    cd "$WELVIFEN_STUB_STATE" &&
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Welvifen stand-in CA" \
      -keyout ca.key -out ca.pem 2>/dev/null &&
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null &&
    printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > server.ext &&
    openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -extfile server.ext -out server.pem 2>/dev/null
  ) || { echo "stubs/env.sh: openssl failed" >&2; return 1; }
fi
cat /etc/ssl/certs/ca-certificates.crt "$WELVIFEN_STUB_STATE/ca.pem" > "$WELVIFEN_STUB_STATE/bundle.pem" 2>/dev/null ||
  cp "$WELVIFEN_STUB_STATE/ca.pem" "$WELVIFEN_STUB_STATE/bundle.pem"
export SSL_CERT_FILE="$WELVIFEN_STUB_STATE/bundle.pem"
