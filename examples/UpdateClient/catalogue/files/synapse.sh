#!/bin/sh
# Stand-in installer of the sample catalogue: says what it installs.
echo "installer: Ixtelin Synapse 2.1.0.0 ($(basename "$0") $*)"
