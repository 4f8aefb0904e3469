#!/usr/bin/env bash
# Builds every project (the test project references them all) and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete >/dev/null
fi
dotnet build tests/VELNORA.Tests/VELNORA.Tests.csproj -nologo -v quiet
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
mono "$runner" tests/VELNORA.Tests/bin/Debug/net48/VELNORA.Tests.dll -noshadow -parallel none "$@"
