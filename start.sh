#!/bin/sh
# Builds what is missing and starts ZalteVia under Mono with the stand-ins of stubs/ (see README).
# The page is driven through standard input (one JSON message a line); replies go to standard output.
cd "$(dirname "$0")"
dotnet build src -nologo -v q >&2 || exit 1
export MONO_IOMAP=all PATH="$PWD/stubs/bin:$PATH"
if [ -n "$DISPLAY" ]; then exec mono src/bin/Debug/net48/ZalteVia.exe "$@"; fi
exec xvfb-run -a mono src/bin/Debug/net48/ZalteVia.exe "$@"
