#!/usr/bin/env bash
# Starts RenviRel Lite here: the signaling stand-in on 127.0.0.1:5080 (once for all instances),
# the exe's settings pointed at it, then the exe under Mono on $DISPLAY. Extra arguments go to the exe.
set -e
cd "$(dirname "$0")/.."
out=bin/Debug/net48
[ -f "$out/RenviRel Lite.exe" ] || dotnet build RenviRelLite.csproj
up() { curl -s -o /dev/null -X POST "http://127.0.0.1:5080/remote/negotiate?negotiateVersion=1"; }
if ! up; then
  nohup dotnet run --project stubs/signaling -- --urls http://127.0.0.1:5080 > "${TMPDIR:-/tmp}/renvirel-signaling.log" 2>&1 &
  for i in $(seq 60); do up && break; sleep 1; done
fi
sed -i 's#key="SignalingUrl" value="[^"]*"#key="SignalingUrl" value="http://127.0.0.1:5080/"#' "$out/RenviRel Lite.exe.config"
export MONO_IOMAP=all
# Mono reports root as SYSTEM and administrator, which would take the machine-install route. The
# diagnostic command lines that Program.Main takes whole come before that route and keep their form.
case "$1" in --install-virtual-microphone|--microphone-smoke|--native-secure-desktop-*) ;; *) [ "$(id -u)" = 0 ] && set -- --portable "$@" ;; esac
exec mono "$out/RenviRel Lite.exe" "$@"
