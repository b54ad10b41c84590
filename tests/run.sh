#!/usr/bin/env bash
# Builds the program, its tests and the stand-ins of stubs/, starts the stand-in server of the NBRB and GRP services,
# then runs the tests under Mono with a HOME of their own: the registry, the certificate store and the app data
# of Mono live under HOME, so the real one is never touched.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests
mkdir -p stubs/bin
mcs -out:stubs/bin/GovServicesServer.exe stubs/gov-services/GovServicesServer.cs
gcc -shared -fPIC -o stubs/bin/libcrypt32.so stubs/token/token.c
gcc -o stubs/bin/NTClientSoftware.exe stubs/hosts/ntclient.c
gcc -o stubs/bin/avtunproxy.exe stubs/hosts/avtunproxy.c
ln -sf libcrypt32.so stubs/bin/libadvapi32.so
real_home="$HOME"
test_home=$(mktemp -d)
mono stubs/bin/GovServicesServer.exe 18085 stubs/gov-services &
server=$!
trap 'kill $server; rm -rf "$test_home"' EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/18085) 2>/dev/null && break; sleep 0.2; done
export GOVPORTALS_NBRB_API=http://127.0.0.1:18085/api/exrates/rates/
export GOVPORTALS_GRP_URL=http://127.0.0.1:18085/grp/getData
export LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
HOME="$test_home" DOTNET_CLI_HOME="$real_home" dotnet test tests --no-build
