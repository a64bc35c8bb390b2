#!/bin/bash
# Compila las bibliotecas de reemplazo de las DLL de Windows (stubs/<dll>/*.c) en
# stubs/lib/lib<dll>.so, que Mono encuentra por LD_LIBRARY_PATH.
set -e
cd "$(dirname "$0")"
mkdir -p lib
for dir in */; do
    name="${dir%/}"
    [ "$name" = lib ] && continue
    ls "$name"/*.c >/dev/null 2>&1 || continue
    gcc -shared -fPIC -O2 -Wall -o "lib/lib$name.so" "$name"/*.c -lX11 -lpthread -lm
done
# El lanzador que prepara el certificado del servidor de colores (stubs/certificado/).
mcs -nologo -out:lib/VelmeRaCertificado.exe certificado/*.cs
