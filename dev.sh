#!/usr/bin/env bash
# PeltaFen on Linux (Mono): installs what is missing, builds the program and the stand-ins in
# stubs/, then runs the tests or starts the program.
#   bash dev.sh test                      install, build, run the tests under Xvfb
#   bash dev.sh start [server options]    start the API stand-in and the program on $DISPLAY
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
export PELTAFEN_SERVER=${PELTAFEN_SERVER:-http://127.0.0.1:5080}
export LD_LIBRARY_PATH=$root/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

install() {
    local need=()
    for p in mono-devel xvfb xauth xdotool libx11-dev gcc make trayer fonts-wqy-zenhei; do
        dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
    done
    if [ ${#need[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
    fi
}

build() {
    make -s -C stubs/win32
    dotnet build stubs/server -v q -nologo
    dotnet build stubs/installer -v q -nologo
    dotnet build tests -v q -nologo
}

case "${1:-}" in
test)
    install
    build
    # The tests start their own API stand-in on another port; whatever is left of it goes at the end.
    export PELTAFEN_SERVER=http://127.0.0.1:5081
    trap 'pkill -f "StubServer.dll --urls $PELTAFEN_SERVER" || true' EXIT
    # A home of its own keeps the tests' registry values and device id out of the user's.
    home=$(mktemp -d)
    NUGET_PACKAGES=${NUGET_PACKAGES:-$HOME/.nuget/packages} HOME=$home \
        xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests --no-build
    ;;
start)
    shift
    build
    dotnet stubs/server/bin/Debug/net10.0/PeltaFen.StubServer.dll --urls "$PELTAFEN_SERVER" "$@" &
    server=$!
    trap 'kill $server 2>/dev/null' EXIT
    mono src/bin/Debug/net48/PeltaFen.exe
    ;;
*)
    sed -n '2,6p' "$0"
    exit 2
    ;;
esac
