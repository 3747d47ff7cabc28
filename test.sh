#!/usr/bin/env bash
# Builds every part and runs the tests under Mono (xunit console runner); fails when either fails.
set -eu
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build SelvilioSmartTags.sln -c Release
RUNNER=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net472*' | head -1)
xvfb-run -a mono "$RUNNER" out/tests/SelvilioSmartTags.Tests.dll -noshadow -noappdomain "$@"
