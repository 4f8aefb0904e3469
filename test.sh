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
# The program's default folders (the magic folder under the user's home) are this run's own.
home=$(mktemp -d)
log=$(mktemp)
set +e
HOME="$home" mono "$runner" tests/VELNORA.Tests/bin/Debug/net48/VELNORA.Tests.dll -noshadow -parallel none "$@" | tee "$log"
rc=${PIPESTATUS[0]}
set -e
# The runner's summary as the plain closing line: "tests: N passed, N failed, N skipped".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
  awk '{ print "tests: " ($1 - $2 - $3 - $4) " passed, " ($2 + $3) " failed, " $4 " skipped" }'
rm -rf "$log" "$home"
exit "$rc"
