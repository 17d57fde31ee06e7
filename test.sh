#!/usr/bin/env bash
# Installs what is missing (Debian's mono-complete and xvfb, the PowerShell tool), builds, and runs
# the tests under Xvfb on the stand-in Windows host of stubs/, with Mono's registry (HKLM and HKCU)
# in a temporary folder.
set -euo pipefail
cd "$(dirname "$0")"
missing=
for package in mono-complete xvfb xauth; do dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
fi
[ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10
dotnet build -nologo -clp:ErrorsOnly tests/DruckerResetAssistent.Tests
run=$(mktemp -d)
trap 'rm -rf "$run"' EXIT
PATH="$PWD/stubs:$PATH" MONO_REGISTRY_PATH="$run/registry" DOTNET_CLI_HOME="$HOME" HOME="$run" \
  xvfb-run -a -s "-screen 0 1400x1000x24" dotnet test tests/DruckerResetAssistent.Tests --no-build "$@"
