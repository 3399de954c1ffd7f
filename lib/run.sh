#!/bin/sh
# run.sh TASK ARGS...: runs the fastboot beside this script as root, giving sudo
# the password that it reads from its input; fastboot's stderr, or sudo's, is what the program reads.
read -r pass
echo "$pass" | sudo -S -p '' "$(dirname "$0")/fastboot" "$@"
