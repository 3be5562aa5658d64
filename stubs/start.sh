#!/usr/bin/env bash
# Starts the program on the sample as the BELMEVEL ERP does, after `dotnet build src/Archiving.csproj`:
# writes the registry entries of the ERP's and Java's installers where MONO_REGISTRY_PATH names, copies the
# sample command file and the CCI stand-in's data folder into a fresh work folder, and runs
# `Archiving.exe command.xml srsd04` there (under xvfb-run where there is no display), with Mono running under
# the program's name, as Windows would, so that its one-instance check sees another run.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
base=$(cd "$here/../src/bin/${CONFIGURATION:-Debug}/net48" && pwd)
work=$(mktemp -d "${TMPDIR:-/tmp}/archiving.XXXXXX")
export MONO_REGISTRY_PATH=$work/registry TMPDIR=$work
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/syspro/e.net solutions" "$MONO_REGISTRY_PATH/LocalMachine/software/javasoft/prefs"
printf '<values>\n<value name="BaseDir" type="string">%s</value>\n</values>\n' "$base" \
  > "$MONO_REGISTRY_PATH/LocalMachine/software/syspro/e.net solutions/values.xml"
cp -r "$here/sample/." "$work"
cp "$(readlink -f "$(command -v mono)")" "$work/Archiving"
cd "$work"
if [ -n "${DISPLAY:-}" ]; then ./Archiving "$base/Archiving.exe" command.xml srsd04; else xvfb-run -a ./Archiving "$base/Archiving.exe" command.xml srsd04; fi
echo "Work folder: $work (data/ holds the stand-in's data, SRS_Document_Archive.log the log)"
