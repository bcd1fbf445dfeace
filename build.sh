#!/bin/sh
# Builds everything (the Add-on Creator, the plug-in, the KSP stand-in and its host runner) and runs all tests.
set -e
cd "$(dirname "$0")"
dotnet build Program.slnx -c Release
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Release/net48/Tests.dll "$@"
