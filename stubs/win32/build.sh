#!/bin/sh
# Builds the Win32 stand-in into $1 (the folder of EldaBex.exe): libuser32.so, its four twins and Win32Stub.dll.
set -e
d=$(dirname "$0")
mkdir -p "$1"
gcc -shared -fPIC -O2 $(pkg-config --cflags mono-2) -o "$1/libuser32.so" "$d/win32.c" -lX11
for n in gdi32 dwmapi uxtheme kernel32; do cp "$1/libuser32.so" "$1/lib$n.so"; done
mcs -nologo -target:library -r:System.Windows.Forms.dll -r:System.Drawing.dll -out:"$1/Win32Stub.dll" "$d/Win32Stub.cs"
# Mono's own config sends gdi32.dll to libgdiplus; a dllmap in the calling assembly's .config wins over it.
for a in "$1/EldaBex.exe" "$1/EldaBex.dll"; do
  if [ -f "$a" ]; then printf '<configuration>\n  <dllmap dll="gdi32.dll" target="libgdi32.so"/>\n</configuration>\n' > "$a.config"; fi
done
