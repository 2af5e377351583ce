#!/bin/sh
# Stand-in for the Windows programs the launcher starts (BF2.exe, BF2KeyMan.exe and the Custom
# Resolution Utility's CRU.exe, reset-all.exe, restart.exe, restart64.exe): it records its name and
# command line in host.log beside itself and exits.
dir=$(dirname "$0")
printf '%s %s\n' "$(basename "$0")" "$*" >> "$dir/host.log"
