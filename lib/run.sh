#!/bin/sh
# run.sh PASSWORD TASK ARGS...: runs the fastboot beside this script as root,
# giving PASSWORD to sudo; fastboot's stderr, or sudo's, is what the program reads.
pass="$1"
shift
echo "$pass" | sudo -S -p '' "$(dirname "$0")/fastboot" "$@"
