#!/bin/bash
# Arranca VelmeRa con las bibliotecas y programas de reemplazo de stubs/.
root="$(cd "$(dirname "$0")" && pwd)"
export LD_LIBRARY_PATH="$root/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$root/stubs/bin:$PATH"
export MONO_IOMAP=all
# El lanzador de stubs/certificado prepara el certificado del servidor de colores y arranca VelmeRa.exe.
exec mono "$root/stubs/lib/VelmeRaCertificado.exe" "$root/VelmeRa/bin/Debug/net48/VelmeRa.exe"
