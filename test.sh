#!/bin/bash
# Compila todo y ejecuta las pruebas bajo Xvfb, con las bibliotecas y programas de stubs/.
set -e
root="$(cd "$(dirname "$0")" && pwd)"
bash "$root/stubs/build.sh"
export LD_LIBRARY_PATH="$root/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$root/stubs/bin:$PATH"
export MONO_IOMAP=all
exec xvfb-run -a -s "-screen 0 1280x800x24" dotnet test "$root/VelmeRa.sln" "$@"
