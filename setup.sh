#!/usr/bin/env bash
# Installs from Debian's packages what the build, the tests and the stand-ins need: Mono to run the
# programs, Xvfb for their windows, gcc for stubs/user32, espeak-ng and sox for speech,
# pocketsphinx for speech-to-text, xsel for the clipboard. WITH_TOOLS=1 adds trayer, xdotool and
# imagemagick for using the programs by hand.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mono-complete xvfb xauth gcc espeak-ng sox pocketsphinx pocketsphinx-en-us xsel \
  ${WITH_TOOLS:+trayer xdotool imagemagick}
