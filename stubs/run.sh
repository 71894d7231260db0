#!/bin/bash
# Starts the EOL tester on this machine with the stand-ins of stubs/, from the repo root: builds the program
# and the ioctl shim, creates data/product.db and data/result.db from their SQL where they are missing,
# points the settings that name outside things at the stand-ins, starts the current meter (a pseudo-terminal
# at stubs/bin/meter) and the device server (127.0.0.1:6655), runs the program under mono and stops the
# stand-ins when it ends.
# With arguments it runs them instead, with the shim, the Hungarian culture and cmd.exe and edbg on PATH.
set -e
cd "$(dirname "$0")/.."
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/libttyshim.so stubs/ttyshim.c -ldl
export PATH="$PWD/stubs:$PATH"
run() { LANG=hu_HU.UTF-8 LD_PRELOAD="$PWD/stubs/bin/libttyshim.so" "$@"; }
if [ $# -gt 0 ]; then
    run "$@"
    exit
fi

dotnet build -c Release -v q -nologo src/EOLTester.csproj
[ -f data/product.db ] || sqlite3 data/product.db < data/product.sql
[ -f data/result.db ] || sqlite3 data/result.db < data/result.sql
python3 stubs/meter.py stubs/board.txt "$PWD/stubs/bin/meter" &
meter=$!
python3 stubs/server.py 6655 &
server=$!
trap 'kill $meter $server' EXIT
sqlite3 data/product.db "UPDATE init_eol_tester SET uart_current_ranger_port = '$PWD/stubs/bin/meter',
    server_api_address = 'http://127.0.0.1:6655/api/', fws_path = 'stubs/fws',
    label_template_path_id = 'stubs/labels/id.lbx', label_template_path_error = 'stubs/labels/error.lbx'"
run mono src/bin/Release/net48/EOLTester.exe
