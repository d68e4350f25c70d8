#!/usr/bin/env bash
# Builds everything and runs all tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build zenlera.ASyncWorker.slnx
nuget=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:${TMPDIR:-/tmp}/zenlera-eventlog"
mono "$nuget/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/zenlera.ASyncWorker.Tests.dll -noshadow "$@"
