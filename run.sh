#!/usr/bin/env bash
# Starts the service in the console here: builds, starts the SQL Server stand-in on 127.0.0.1:1433
# (databases in stubs/data), then the service under Mono with the base software's stand-ins in
# stubs/bnwinlocal/bin. Ctrl+C stops the service, and the SQL Server stand-in with it.
set -e
cd "$(dirname "$0")"
dotnet build ArchivIndexerService.sln -v q -nologo -clp:ErrorsOnly
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 1433 stubs/data &
trap 'kill $! 2>/dev/null' EXIT
for _ in $(seq 100); do (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.1; done
MONO_IOMAP=all ProgramFiles="$PWD/stubs" mono src/bin/Debug/net48/ArchivIndexerService.exe
