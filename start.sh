#!/bin/bash
# Starts PureCleaner under Mono with the Windows stand-ins of stubs/ (see README); the arguments
# pass through (--autoclean --cats=…, --authselftest, --machinedump, --authsim CODE).
# HOME, TMPDIR, XDG_DATA_HOME, MONO_REGISTRY_PATH and DISPLAY are used as given.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
exe="$here/bin/Debug/net48/PureCleaner.exe"
[ -f "$exe" ] || dotnet build "$here/PureCleaner.csproj" -nologo -v q >&2
# Windows sets %windir% to its own folder; here it is a folder of this machine.
export windir="${windir:-${XDG_DATA_HOME:-$HOME/.local/share}/PureCleaner/Windows}"
mkdir -p "$windir"
# DISM.exe and vssadmin.exe stand-ins.
export PATH="$here/stubs/bin:$PATH"
# What Windows 10/11 holds for .NET Framework 4.8, in Mono's registry.
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/net framework setup/ndp/v4/full"
if [ ! -f "$key/values.xml" ]; then
    mkdir -p "$key"
    printf '<values>\n<value name="Release"\ntype="int">528040</value>\n</values>\n' > "$key/values.xml"
fi
exec mono "$exe" "$@"
