#!/usr/bin/env bash
# Builds everything and runs every test: the README's one test command.
# The tests run inside their own D-Bus session with an unlocked gnome-keyring (the Secret
# Service) and under Xvfb (a display for GTK and WebKitGTK).
set -euo pipefail
cd "$(dirname "$0")"
(cd Allelin/viewer && npm ci --omit=optional --no-audit --no-fund --loglevel=error && node build.mjs && node --test)
dotnet build tests/Allelin.Tests -nologo -v:q -clp:"NoSummary;ErrorsOnly"
dotnet build tests/Allelin.Windows.Tests -nologo -v:q -clp:"NoSummary;ErrorsOnly"
xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test tests/Allelin.Windows.Tests --no-build -nologo
exec dbus-run-session -- bash -c '
  export XDG_DATA_HOME="$(mktemp -d)"
  printf "\n" | gnome-keyring-daemon --unlock --components=secrets >/dev/null 2>&1 || true
  xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test tests/Allelin.Tests --no-build -nologo'
