#!/bin/sh
# A stand-in for Windows (user32/gdi32/winmm/shell32/shcore/oleacc) for running under Mono on
# Linux; not part of the program. Builds the program and the stand-in into out/, starts Xvfb when
# no DISPLAY is set, and runs the program with the switches given, e.g. `bash stubs/run.sh --status`.
set -e
cd "$(dirname "$0")/.."
dotnet build src/CopyCourier.csproj -c Release -o out/ -nologo -v q >&2
sh stubs/build.sh out
if [ -z "$DISPLAY" ]; then
	n=99; while [ -e /tmp/.X11-unix/X$n ] || [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
	Xvfb :$n -screen 0 1920x1080x24 >/dev/null 2>&1 & xvfb=$!
	trap 'kill $xvfb 2>/dev/null' EXIT
	trap 'exit 1' INT TERM
	while [ ! -e /tmp/.X11-unix/X$n ]; do sleep 0.1; done
	export DISPLAY=:$n
	echo "DISPLAY=:$n" >&2
fi
LD_LIBRARY_PATH="$PWD/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all mono out/CopyCourier.exe "$@"
