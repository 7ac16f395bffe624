#!/bin/sh
# Stand-in for the application that the loader launches: it writes the arguments it got, one a
# line, into launched.txt in the user folder (the folder of the file that -u names).
out=.
prev=
for arg in "$@"; do
    [ "$prev" = "-u" ] && out=$(dirname "$arg")
    prev=$arg
done
printf '%s\n' "$@" > "$out/launched.txt"
