#!/usr/bin/env bash
# Stand-in for a USB serial adapter (not a driver): socat puts a device behind /dev/ttyUSBn, and the
# command runs in a private mount namespace where a writable folder stands over /sys/class/tty, so
# that SerialPort.GetPortNames lists the port as it lists a real adapter. /dev/ttyS0, this machine's
# console, is never listed there. Needs root. See README.
#   usb.sh run device|silent|none COMMAND...   runs COMMAND with that on /dev/ttyUSB0
#   usb.sh plug device|silent|broken [PORT] [PAUSE_MS]
#                                               inside run: attaches the gateway stand-in (built first
#                                               if it is not; PAUSE_MS its pause between a count and
#                                               the data), a device that never answers, or a port
#                                               that fails to open
#   usb.sh unplug [PORT]                        inside run: detaches it; PORT is ttyUSB0 unless given
set -eu
here=$(cd "$(dirname "$0")" && pwd)
state=/sys/class/tty/.usb-stub
case "$1" in
run)
    exec unshare -m --propagation private "$here/usb.sh" inside "${@:2}"
    ;;
inside)
    mount -t tmpfs usb-stub /sys/class/tty
    mkdir "$state"
    trap 'for f in "$state"/*; do [ -e "$f" ] && "$here/usb.sh" unplug "$(basename "$f")"; done' EXIT
    [ "$2" = none ] || "$here/usb.sh" plug "$2"
    set +e
    "${@:3}"
    exit $?
    ;;
plug)
    port=${3:-ttyUSB0}
    mkdir -p "/sys/class/tty/$port/device/tty"
    case "$2" in
    device) ls "$here"/Gateway/bin/*/net10.0/Gateway.dll >/dev/null 2>&1 || dotnet build "$here/Gateway" -nologo -v q >&2
            device="dotnet $(ls "$here"/Gateway/bin/*/net10.0/Gateway.dll | head -n 1)${4:+ $4}" ;;
    silent) device="sleep infinity" ;;
    broken) ln -sfn /dev/null "/dev/$port"; echo 0 > "$state/$port"; exit 0 ;;
    esac
    socat pty,raw,echo=0,link="/dev/$port" EXEC:"$device" </dev/null >/dev/null 2>&1 &
    echo $! > "$state/$port"
    for i in $(seq 100); do [ -e "/dev/$port" ] && exit 0; sleep 0.05; done
    echo "usb.sh: socat did not make /dev/$port" >&2
    exit 1
    ;;
unplug)
    port=${2:-ttyUSB0}
    pid=$(cat "$state/$port" 2>/dev/null || echo 0)
    if [ "$pid" != 0 ]; then
        kill "$pid" 2>/dev/null || true
        while kill -0 "$pid" 2>/dev/null; do sleep 0.05; done
    fi
    rm -f "$state/$port"
    [ -L "/dev/$port" ] && rm -f "/dev/$port"
    exit 0
    ;;
esac
