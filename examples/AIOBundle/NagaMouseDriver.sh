#!/bin/sh
# Stand-in installer of the sample bundle: records that it ran.
echo "$(date '+%F %T') NagaMouseDriver $*" >> installed.txt
