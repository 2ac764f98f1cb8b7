#!/bin/sh
# A stand-in for the game, which is another program and is not in this repository. The start
# command installs it as the game program (Game/<the name UpdatePlatforms.Executable gives>).
# It appends the arguments it was given, one run a line, to arguments.txt beside it; when the
# install holds a swap journal it sets the journal's state to "started", as the game does when it
# comes up; then it ends.
here=$(cd "$(dirname "$0")" && pwd)
echo "$*" >> "$here/arguments.txt"
journal="$here/../PE Classic.update/swap.json"
if [ -f "$journal" ]; then
    sed -i 's/"state": *"[^"]*"/"state": "started"/' "$journal"
fi
