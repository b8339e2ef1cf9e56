#!/usr/bin/env bash
# Starts GalviLio Site Monitor under Mono, building it first if needed, with the stand-in of the
# GalviLio web API (stubs/GalviLioApi) as its HTTP proxy; the stand-in stops when the program ends.
set -e
cd "$(dirname "$0")"
exe=src/bin/Debug/net48/DorbeDex.exe
api=stubs/GalviLioApi/bin/Debug/net48/GalviLioApi.exe
port=${GALVILIO_API_PORT:-8911}
[ -f $exe ] || dotnet build src/DorbeDex.csproj
[ -f $api ] || dotnet build stubs/GalviLioApi/GalviLioApi.csproj
# The Windows run-on-startup key, in Mono's registry
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
mono $api $port stubs/GalviLioApi/accounts.xml &
trap "kill $!" EXIT
http_proxy=http://127.0.0.1:$port MONO_IOMAP=all mono $exe
