#!/usr/bin/env bash
# Sets up and starts the services stand-in (run as root):
#   stubs/Services/setup.sh        map the https hosts named in src/*.cs to 127.0.0.1 in /etc/hosts, make a local
#                                  certificate authority and a certificate for those names, trust the authority,
#                                  build the stand-in and start it in the background; waits until it answers.
#   stubs/Services/setup.sh stop   stop it.
# Certificates, pid file and log go to $SERVICES_HOME (default /tmp/services-standin), outside the repo.
# Uploads and test files: $SERVICES_STORE (default $TMPDIR/services-store, the stand-in's own default).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
repo="$(cd "$here/../.." && pwd)"
home="${SERVICES_HOME:-/tmp/services-standin}"
store="${SERVICES_STORE:-${TMPDIR:-/tmp}/services-store}"
tag="# services-standin"
mkdir -p "$home"

stop() {
    if [ -f "$home/pid" ]; then
        pid="$(cat "$home/pid")"
        if kill -0 "$pid" 2>/dev/null; then
            kill "$pid"
            for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
        fi
        rm -f "$home/pid"
    fi
}
if [ "${1:-}" = "stop" ]; then stop; echo "services stand-in stopped"; exit 0; fi

# the host names of the https URLs in src (read anew each run)
mapfile -t hosts < <(grep -rhoE --include='*.cs' 'https://[A-Za-z0-9.-]+' "$repo/src" | sed 's#^https://##' | grep '[A-Za-z]' | sort -u)
[ ${#hosts[@]} -gt 0 ] || { echo "no https hosts found in src" >&2; exit 1; }

# /etc/hosts: replace our block (written in place: the file may be a mount)
{ grep -v "$tag\$" /etc/hosts || true; for h in "${hosts[@]}"; do echo "127.0.0.1 $h $tag"; done; } > "$home/hosts"
cat "$home/hosts" > /etc/hosts

# certificate authority (kept between runs) and a fresh certificate for the current names
if [ ! -f "$home/ca.key" ] || [ ! -f "$home/ca.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=services stand-in local CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$home/ca.key" -out "$home/ca.crt" 2>/dev/null
fi
san="$(printf 'DNS:%s,' "${hosts[@]}")"
printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "${san%,}" > "$home/server.ext"
openssl req -new -newkey rsa:2048 -nodes -subj "/CN=${hosts[0]}" -keyout "$home/server.key" -out "$home/server.csr" 2>/dev/null
openssl x509 -req -in "$home/server.csr" -CA "$home/ca.crt" -CAkey "$home/ca.key" -CAcreateserial -days 825 \
    -extfile "$home/server.ext" -out "$home/server.crt" 2>/dev/null

# trust the authority system-wide (.NET's HttpClient and curl on Linux read this store)
dest=/usr/local/share/ca-certificates/services-standin.crt
if ! cmp -s "$home/ca.crt" "$dest"; then
    mkdir -p "$(dirname "$dest")"
    cp "$home/ca.crt" "$dest"
    update-ca-certificates >/dev/null 2>&1
fi

# build and start in the background
dotnet build "$here/Services.csproj" -c Release --nologo > "$home/build.log" 2>&1 || { cat "$home/build.log" >&2; exit 1; }
stop
mkdir -p "$store"
SERVICES_DATA="$here/data" SERVICES_STORE="$store" SERVICES_CERT="$home/server.crt" SERVICES_KEY="$home/server.key" \
    setsid nohup dotnet "$here/bin/Release/net10.0/Services.dll" > "$home/log" 2>&1 < /dev/null &
echo $! > "$home/pid"

# wait until it answers over TLS through the trusted authority, on a real host name
for _ in $(seq 60); do
    code="$(curl -s -o /dev/null -w '%{http_code}' "https://${hosts[0]}/version.txt" || true)"
    if [ "$code" != "000" ] && [ -n "$code" ]; then
        echo "services stand-in up (pid $(cat "$home/pid"), log $home/log, store $store): ${hosts[*]}"
        exit 0
    fi
    kill -0 "$(cat "$home/pid")" 2>/dev/null || break
    sleep 0.5
done
echo "services stand-in did not start; log:" >&2
cat "$home/log" >&2
exit 1
