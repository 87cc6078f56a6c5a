#!/bin/bash
# Builds everything and runs the tests under Mono with the same environment as start.sh; the tests
# start the SQL Server stand-in and the mail server themselves. Exits non-zero when a test fails.
cd "$(dirname "$0")" && . ./build.sh tests/HMSBackup.Tests
EVENTLOG=$ROOT/tests/HMSBackup.Tests/bin/eventlog
rm -rf "$EVENTLOG"
export MONO_EVENTLOG_TYPE="local:$EVENTLOG"
RUNNER=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
mono "$RUNNER" tests/HMSBackup.Tests/bin/Debug/net48/HMSBackup.Tests.dll -noshadow
