#!/usr/bin/env bash
# Stand-in for the updater program that SimpleUpdateClient.ExecUpdate and
# SimpleUpdateClient2.ExecUpdate start (the real one is another program): it writes the arguments
# it got, and the manifest that "/manifest" points at, to updater-call.txt beside itself (or to
# $UPDATER_OUTPUT), then exits with $UPDATER_EXIT_CODE (0 by default).
out="${UPDATER_OUTPUT:-$(dirname "$0")/updater-call.txt}"
{
    printf 'args:'
    printf ' [%s]' "$@"
    echo
    while [ $# -gt 0 ]; do
        if [ "$1" = /manifest ]; then
            echo "manifest:"
            cat "$2"
        fi
        shift
    done
} > "$out"
exit "${UPDATER_EXIT_CODE:-0}"
