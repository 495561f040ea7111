#!/bin/sh
# Builds the UI Automation stand-ins into $1 (the folder of EldaBex.exe): UIAutomationTypes.dll, UIAutomationClient.dll.
set -e
d=$(dirname "$0")
mkdir -p "$1"
mcs -nologo -target:library -out:"$1/UIAutomationTypes.dll" "$d/UIAutomationTypes.cs"
mcs -nologo -target:library -r:"$1/UIAutomationTypes.dll" -r:WindowsBase.dll -out:"$1/UIAutomationClient.dll" "$d/UIAutomationClient.cs"
