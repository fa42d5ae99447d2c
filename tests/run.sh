#!/bin/bash
# Builds the service and its tests, starts the stand-ins (stubs/start.sh), and runs the tests under
# Mono with xunit's console runner. The tests run under libfaketime: a test sets the clock by writing
# the time it needs into $FAKETIME_TIMESTAMP_FILE. It is libfaketime's synchronized build (libfaketimeMT):
# with the plain one, Mono's threads race in it and now and then read the real time.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build -nologo -v q "$root/tests"
bash "$root/stubs/start.sh"
trap 'bash "$root/stubs/start.sh" stop' EXIT
cd "$root/tests/bin/Debug"
export MONO_IOMAP=all
export SMTP_OUTBOX="$root/stubs/run/outbox"
export FAKETIME_TIMESTAMP_FILE="$root/stubs/run/faketime"
export FAKETIME_NO_CACHE=1
date '+@%Y-%m-%d %H:%M:%S' > "$FAKETIME_TIMESTAMP_FILE"
gcc -shared -fPIC -O2 -o "$root/stubs/run/faketime-sleep-fix.so" "$root/tests/faketime-sleep-fix.c" -ldl
status=0
LD_PRELOAD="$root/stubs/run/faketime-sleep-fix.so $(ls /usr/lib/*/faketime/libfaketimeMT.so.1 | head -n 1)" mono xunit.console.exe elriDor.Tests.dll -noappdomain -xml results.xml || status=$?
summary=$(grep -o '<assembly [^>]*' results.xml || true)
count() { echo "$summary" | grep -o " $1=\"[0-9]*\"" | grep -o '[0-9]*'; }
[ -n "$summary" ] && echo "tests: $(count passed) passed, $(count failed) failed, $(count skipped) skipped"
exit $status
