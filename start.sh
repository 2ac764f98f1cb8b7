#!/usr/bin/env bash
# Starts the launcher as its users start it: builds it into an install folder (./install, or the
# folder INSTALL names), with the game stand-in stubs/game.sh as the game program and a release file
# naming the installed version (RELEASE, 1.0.0 unless set), then runs it there. The arguments go to
# the launcher. It needs a display; here: xvfb-run -a ./start.sh
set -e
top=$(cd "$(dirname "$0")" && pwd)
install=$(mkdir -p "${INSTALL:-$top/install}" && cd "${INSTALL:-$top/install}" && pwd)
dotnet build "$top/src/Launcher.csproj" -c Release -o "$install" -v quiet -nologo -clp:ErrorsOnly
# On Linux the launcher and the game are both "PE Classic.x86_64", as UpdatePlatforms.Executable gives.
cp "$install/PE Classic" "$install/PE Classic.x86_64"
mkdir -p "$install/Game"
cp "$top/stubs/game.sh" "$install/Game/PE Classic.x86_64"
[ -f "$install/PE Classic.files" ] || echo "/release ${RELEASE:-1.0.0} 1" > "$install/PE Classic.files"
exec "$install/PE Classic.x86_64" "$@"
