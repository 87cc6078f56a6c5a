#!/bin/bash
# Builds the service and the stand-ins in stubs/ (and the projects named as arguments). Sourced by
# start.sh and test.sh, it also sets the environment that the service needs under Mono.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
for project in src stubs/SqlServer "$@"; do
  dotnet build "$ROOT/$project" -nologo -v q -clp:NoSummary || exit 1
done
mkdir -p "$ROOT/stubs/netapi32/bin"
gcc -shared -fPIC -O2 -o "$ROOT/stubs/netapi32/bin/libNetApi32.so" "$ROOT/stubs/netapi32/netapi32.c" || exit 1
# Windows paths with '\' as on Windows; 7zr.exe from stubs/; DllImport("NetApi32.dll") from stubs/netapi32.
export MONO_IOMAP=all PATH="$ROOT/stubs:$PATH" LD_LIBRARY_PATH="$ROOT/stubs/netapi32/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
