#!/usr/bin/env bash
# The project's test command: installs the FTP server the tests start (Debian's python3-pyftpdlib),
# maps the launcher's sync host to this machine, then builds the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! /usr/bin/python3 -c 'import pyftpdlib' 2>/dev/null; then
  apt-get update
  apt-get install -y python3-pyftpdlib
fi
if ! grep -qE '^127\.0\.0\.1[[:space:]].*\bsync\.gameserver\.example\b' /etc/hosts; then
  echo '127.0.0.1 sync.gameserver.example' >> /etc/hosts
fi
dotnet test RalleVex.sln
