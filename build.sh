#!/usr/bin/env bash
# Builds the plug-in, the stand-ins, the example host and the tests into out/.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
gcc -O2 -shared -fPIC -o out/Octane2WrapperADemo.dll stubs/Octane/octane.c -lm
gcc -O2 -shared -fPIC -o out/libacbr20.so stubs/AutoCAD/acbr20.c
dotnet build -nologo -v q tests/OctaneRenderForAutoCAD.Tests.csproj
dotnet build -nologo -v q examples/AutoCADHost/AutoCADHost.csproj
