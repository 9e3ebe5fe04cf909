#!/usr/bin/env bash
# Builds the three stand-ins and lays out their renderer packages (legacy, godot, companion) in
# the folder given, by default the launcher's data folder's renderers/, where
# RendererCatalog.Discover finds them.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
target=${1:-${XDG_DATA_HOME:-$HOME/.local/share}/BRIMERIA/renderers}
for program in engine godot companion; do dotnet build "$here/$program" -nologo -v q -o "$here/bin/$program"; done
mkdir -p "$target"
cp -r "$here/renderers/." "$target/"
for package in legacy godot companion; do cp "$here/bin/engine/native-engine.exe" "$target/$package/"; done
cp "$here/bin/godot/godot-engine.exe" "$target/godot/"
cp "$here/bin/companion/companion.exe" "$target/companion/"
echo "Stand-in renderers installed in $target"
