#!/usr/bin/env bash
# Starts the program under Mono on the stand-in Windows host of stubs/. The folder given (default:
# host) is the stand-in Windows folder and the working directory; Mono's registry lies in it too,
# HKLM under registry/ and HKCU under .mono/registry/.
repo=$(cd "$(dirname "$0")" && pwd)
folder=${1:-$repo/host}
mkdir -p "$folder" && cd "$folder" || exit 1
export PATH="$repo/stubs:$PATH" MONO_REGISTRY_PATH="$PWD/registry" HOME="$PWD"
exec mono "$repo/src/bin/Debug/net48/DruckerResetAssistent.exe"
