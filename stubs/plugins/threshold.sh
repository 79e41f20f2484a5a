#!/bin/sh
# Shared by the plugin stand-ins: threshold.sh NAME PERCENT ACCOUNT -w WARN -c CRIT prints one
# line and exits 2 at or over CRIT, 1 at or over WARN, else 0.
name=$1 value=$2
shift 3
while [ $# -gt 1 ]; do
  case $1 in -w) warn=$2 ;; -c) crit=$2 ;; esac
  shift 2
done
if [ "$value" -ge "$crit" ]; then echo "$name CRITICAL: $value% (critical at $crit%)"; exit 2; fi
if [ "$value" -ge "$warn" ]; then echo "$name WARNING: $value% (warning at $warn%)"; exit 1; fi
echo "$name OK: $value% (warning at $warn%, critical at $crit%)"
