#!/usr/bin/env bash
# Builds everything, the phone stand-in too, which "test" and "example" load in place of libusb-1.0. "./build.sh test" then runs the tests; "./build.sh example MSG..." runs the example with MSG... as messages.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -Wall -o stubs/phone/libusb-1.0.so.0 stubs/phone/phone.c
export LD_LIBRARY_PATH="$PWD/stubs/phone${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
dotnet build tests/AOA.Tests.csproj -c Release -nologo -v q
dotnet build example/Example.csproj -c Release -nologo -v q
case "${1:-}" in
    test)
        packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
        xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/AOA.Tests.dll
        ;;
    example)
        shift
        mono example/bin/Release/net48/Example.exe "$@"
        ;;
esac
