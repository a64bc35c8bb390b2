#!/bin/bash
# Arranca VelmeRa con las bibliotecas y programas de reemplazo de stubs/.
root="$(cd "$(dirname "$0")" && pwd)"
export LD_LIBRARY_PATH="$root/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$root/stubs/bin:$PATH"
export MONO_IOMAP=all
exec mono "$root/002_VelmeRa/bin/Debug/net48/VelmeRa.exe" "$@"
