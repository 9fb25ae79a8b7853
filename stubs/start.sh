#!/usr/bin/env bash
# Builds the launcher and the stand-ins, lays out a game folder in out/game (the launcher, its
# config and the stand-in game), starts the stand-in servers on 127.0.0.1 and then the launcher.
# The servers stop when the launcher closes.
set -e
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build src -o out/game
mkdir -p out/game/element
gcc -o out/game/element/elementclient.exe stubs/game/game.c
dotnet build stubs/server -o out/server
rm -rf out/site
mono out/server/server.exe stubs/site out/site 8090 29000 &
trap 'kill $!' EXIT
sleep 2
if [ -n "$DISPLAY" ]; then mono out/game/IxlaNix.exe; else xvfb-run -a mono out/game/IxlaNix.exe; fi
