#!/bin/sh
# Stand-in for a sound card, for machines that have none: a PulseAudio daemon whose default
# sink is a null sink, which plays in real time into nothing. MiniAudio's PulseAudio backend
# takes it as the default device; its monitor (null.monitor) can be recorded with parec.
set -e
if ! command -v pulseaudio >/dev/null || ! command -v pactl >/dev/null; then
    apt-get update -qq && apt-get install -y -qq pulseaudio pulseaudio-utils >/dev/null
fi
pactl info >/dev/null 2>&1 && exit 0
pulseaudio -n --daemonize=yes --exit-idle-time=-1 \
    --load="module-native-protocol-unix" \
    --load="module-null-sink sink_name=null"
pactl set-default-sink null
