#!/usr/bin/env bash
# Stand-in for the maker's packing step, which is outside this code: it pads the utility to
# UtilitySize (282624 bytes), appends the 19-byte firmware header and the image, and starts
# the result with the card stand-in stubs/libCM100.so.
# Usage: stubs/run.sh FIRMWARE
set -e
fw=$(realpath "$1")
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/libCM100.so stubs/CM100.c
dotnet build src -c Release -o out
size=282624
if [ "$(stat -c %s out/DownloadFirmware.exe)" -gt $size ]; then
    echo "out/DownloadFirmware.exe is larger than $size bytes" >&2
    exit 1
fi
cp out/DownloadFirmware.exe out/Update.exe
truncate -s $size out/Update.exe
# Header: the file name cut or padded with NUL bytes to 13, then year - 1980, month, day,
# hour, minute and second of its modification time.
printf %s "$(basename "$fw")" | head -c 13 >> out/Update.exe
truncate -s $((size + 13)) out/Update.exe
read -r y mo d h mi s <<< "$(date -r "$fw" '+%Y %-m %-d %-H %-M %-S')"
printf "$(printf '\\%03o' $((y - 1980)) "$mo" "$d" "$h" "$mi" "$s")" >> out/Update.exe
cat "$fw" >> out/Update.exe
if [ -z "${CM100_DIR:-}" ]; then
    mkdir -p cards/0
    export CM100_DIR=$PWD/cards
fi
LD_LIBRARY_PATH=$PWD/stubs mono out/Update.exe
