#!/usr/bin/env bash
# Builds the library, the stand-ins, the tests and the example, starts the database stand-in, loads its SQL,
# runs all tests and stops the server again.
set -euo pipefail
cd "$(dirname "$0")"
. ./dbserver.sh
install_packages
dotnet build tests/Tests.csproj -nologo -v q
dotnet build example/Example.csproj -nologo -v q
start_db
trap stop_db EXIT
load_sql
status=0
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -noshadow \
    | tee "$DEMAT_DB_DIR/tests.log" || status=$?
awk -F'[:,] *' '/Tests  Total:/ { print "tests: " $2 - $4 - $6 - $8 " passed, " $4 + $6 " failed, " $8 " skipped" }' "$DEMAT_DB_DIR/tests.log"
exit $status
