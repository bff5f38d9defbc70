#!/usr/bin/env bash
# Builds the program, the Windows stand-in and the tests, and runs the tests under Mono and Xvfb.
# Ends with a line "N passed, N failed"; exits non-zero when a build or a test fails.
set -eu
cd "$(dirname "$0")/.."
out=out/tests
dotnet build tests/CopyCourier.Tests.csproj -c Release -o "$out" -nologo -v q
bash stubs/build.sh "$out"
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
set +e
LD_LIBRARY_PATH="$PWD/$out" MONO_IOMAP=all xvfb-run -a -s "-screen 0 1920x1080x24" \
  mono "$runner" "$out/CopyCourier.Tests.dll" -noshadow -parallel none | tee "$out/result.txt"
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$out/result.txt" | tail -n 1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((${total:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${failed:-0} + ${errors:-0})) failed"
[ -n "$summary" ] && [ "$rc" -eq 0 ]
