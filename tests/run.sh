#!/usr/bin/env bash
# Builds the library and its tests, starts the tests' DICOM peers on 127.0.0.1, runs the tests
# under Mono, stops the peers and prints "N passed, N failed". Exits non-zero when a test fails.
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build -nologo -v q DICOMCommon.Tests.csproj || exit 1
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -n 1)
bash peers.sh start || { bash peers.sh stop; exit 1; }
# The tests' user folders (Documents, logs, edited files) go to a new, empty home.
HOME=$(mktemp -d) mono "$runner" bin/Debug/net48/DICOMCommon.Tests.dll -noshadow -parallel none -xml bin/results.xml
rc=$?
bash peers.sh stop
passed=$(grep -o 'result="Pass"' bin/results.xml 2>/dev/null | wc -l)
failed=$(grep -o 'result="Fail"' bin/results.xml 2>/dev/null | wc -l)
echo "$passed passed, $failed failed"
[ "$rc" = 0 ] && [ "$failed" = 0 ] && [ "$passed" -gt 0 ]
