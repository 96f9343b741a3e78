#!/bin/bash
# Builds PureCleaner and its tests, then runs the tests under Mono and Xvfb in a folder of their
# own: HOME, TMPDIR, the trash, Mono's registry and %windir% all point into it.
set -e
cd "$(dirname "$0")"
dotnet build PureCleaner.Tests.csproj -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
box="$(mktemp -d)"
trap 'rm -rf "$box"' EXIT
mkdir -p "$box/tmp" "$box/Windows" "$box/registry"
export HOME="$box" TMPDIR="$box/tmp" XDG_DATA_HOME="$box/.local/share" XDG_CONFIG_HOME="$box/.config"
export MONO_REGISTRY_PATH="$box/registry" windir="$box/Windows" PATH="$PWD/../stubs/bin:$PATH"
xvfb-run -a mono "$runner" bin/Debug/net48/PureCleaner.Tests.dll -noshadow -parallel none
