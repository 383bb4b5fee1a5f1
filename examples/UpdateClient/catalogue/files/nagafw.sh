#!/bin/sh
# Stand-in installer of the sample catalogue: says what it installs.
echo "installer: Naga firmware 1.3.0.0 ($(basename "$0") $*)"
