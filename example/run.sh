#!/usr/bin/env bash
# Runs the example against the device stand-ins of stubs/, each on the far end of a
# pseudo-terminal pair, and stops them after.
set -euo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/ptyfix.so stubs/ptyfix.c -ldl
dotnet build example -nologo -v q > "${TMPDIR:-/tmp}/example-build.log" || { cat "${TMPDIR:-/tmp}/example-build.log"; exit 1; }
dir=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true; rm -rf "$dir"' EXIT
for link in dispenser valve modbus; do
  socat pty,raw,echo=0,link="$dir/$link" pty,raw,echo=0,link="$dir/$link.device" & pids+=($!)
  until [ -e "$dir/$link.device" ]; do sleep 0.1; done
done
/usr/bin/python3 stubs/dispenser.py "$dir/dispenser.device" > "$dir/dispenser.log" & pids+=($!)
/usr/bin/python3 stubs/valve.py "$dir/valve.device" --sv 250 --pv 245 --param 1=100 > "$dir/valve.log" & pids+=($!)
/usr/bin/python3 stubs/modbus_slave.py "$dir/modbus.device" > "$dir/modbus.log" & pids+=($!)
for log in dispenser valve modbus; do
  until grep -q ready "$dir/$log.log"; do sleep 0.1; done
done
LD_PRELOAD="$PWD/stubs/ptyfix.so" mono example/bin/Debug/net48/Example.exe "$dir/dispenser" "$dir/valve" "$dir/modbus"
