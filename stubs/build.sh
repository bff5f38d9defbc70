#!/bin/sh
# A stand-in for Windows (user32/gdi32/winmm/shell32/shcore/oleacc) for running under Mono on
# Linux; not part of the program. Builds the stand-in library under each DLL name the program
# imports, and postmsg, into the folder given (default: out/), and maps gdi32.dll to it in that
# folder's CopyCourier.exe.config (Mono's own config sends gdi32 to libgdiplus).
set -e
here=$(dirname "$0"); out=${1:-out}
mkdir -p "$out"
gcc -O2 -Wall -shared -fPIC -fvisibility=hidden -o "$out/libuser32.so" "$here/standin.c" -lX11 -lXfixes -lXi -lpthread
for n in gdi32 winmm shell32 shcore oleacc; do ln -sf libuser32.so "$out/lib$n.so"; done
gcc -O2 -Wall -o "$out/postmsg" "$here/postmsg.c" -lX11
cfg="$out/CopyCourier.exe.config"
[ -f "$cfg" ] || printf '<configuration>\n</configuration>\n' > "$cfg"
grep -q libgdi32 "$cfg" || sed -i 's|</configuration>|  <dllmap dll="gdi32.dll" target="libgdi32.so"/>\n</configuration>|' "$cfg"
