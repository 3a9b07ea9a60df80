#!/bin/sh
# Stands in for the setup of the third-party virtual audio cable driver that the real package
# carries (a Windows installer adding the "CABLE Input" playback device and its "CABLE Output"
# microphone). It installs nothing: it says so and succeeds, so that the exe's unpack-and-run
# path (--install-virtual-microphone, the machine installer) can be run here.
echo "virtual microphone driver placeholder: setup $* (nothing installed)"
exit 0
