#!/bin/bash
# Builds every project, then runs the xunit suite under Mono inside a network
# namespace that has only loopback (nothing the tests broadcast leaves the machine),
# with an Xvfb display for the windows.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Weltezo.sln -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
exec unshare -n sh -c 'ip link set lo up && ip route add default dev lo src 127.0.0.1 && ip route add 224.0.0.0/4 dev lo src 127.0.0.1 &&
  exec xvfb-run -a -s "-screen 0 1280x1024x24" mono "$0" tests/bin/Debug/net48/Weltezo.Tests.dll -parallel none -noshadow "$@"' "$runner" "$@"
