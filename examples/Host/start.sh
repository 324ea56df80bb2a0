#!/bin/bash
# Starts the host example on a calls file (default: example.calls). It first makes what the calls
# use under /tmp/dbam-example: the shop SQLite database and a zip of the stand-in template.
set -e
cd "$(dirname "$0")/../.."
mkdir -p /tmp/dbam-example
rm -f /tmp/dbam-example/shop.db
python3 -c "import sqlite3; sqlite3.connect('/tmp/dbam-example/shop.db').executescript(open('examples/Host/shop.sql').read())"
(cd stubs/template && rm -f /tmp/dbam-example/template.zip && python3 -m zipfile -c /tmp/dbam-example/template.zip *)
dotnet build -v q examples/Host/Host.csproj >/dev/null
MONO_IOMAP=all xvfb-run -a mono examples/Host/bin/Debug/net48/Host.exe --install stubs/install "${1:-examples/Host/example.calls}"
