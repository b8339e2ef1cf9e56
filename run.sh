#!/usr/bin/env bash
# Starts GalviLio Site Monitor under Mono, building it first if needed.
set -e
cd "$(dirname "$0")"
exe=src/bin/Debug/net48/DorbeDex.exe
[ -f $exe ] || dotnet build src/DorbeDex.csproj
# The Windows run-on-startup key, in Mono's registry
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
MONO_IOMAP=all mono $exe
