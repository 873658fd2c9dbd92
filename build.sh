#!/usr/bin/env bash
# Builds the gdi32 stand-in, the library, the example and the tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
cc -shared -fPIC -O2 -o stubs/gdi32/libgdi32.so stubs/gdi32/gdi32.c
dotnet build example/Example.csproj -c Release -nologo -v q
dotnet build tests/NorvoZo.Tests/NorvoZo.Tests.csproj -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/NorvoZo.Tests/bin/Release/net48/NorvoZo.Tests.dll -noshadow "$@"
