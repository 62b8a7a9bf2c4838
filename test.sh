#!/usr/bin/env bash
# Installs what the build and the tests need, builds every part and runs the tests.
set -eu
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v Xvfb >/dev/null || [ ! -e /usr/include/X11/Xlib.h ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete libgdiplus xvfb libx11-dev gcc python3
fi
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1280x1024x24 >/dev/null 2>&1 &
  export DISPLAY=:99
  sleep 2
fi
dotnet build JoinIn.sln
dotnet test tests/JoinIn.Tests.csproj --no-build
