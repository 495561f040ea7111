#!/bin/sh
# Builds the System.Speech stand-in into $1 (the folder of EldaBex.exe).
set -e
mkdir -p "$1"
mcs -nologo -target:library -out:"$1/System.Speech.dll" "$(dirname "$0")/System.Speech.cs"
