#!/bin/sh
# Builds the stand-ins in this folder: kernel32.dll and libJComm.dll, Linux shared libraries.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o kernel32.dll kernel32.c
gcc -shared -fPIC -O2 -Wall -o libJComm.dll libJComm.c
