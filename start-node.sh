#!/usr/bin/env bash
# Lays out a node as the service expects it, <root>/caddepot/gardenor-service-latest/ (a copy of
# build/ with example settings), and runs it there under Mono with stubs/ on PATH; Ctrl-C stops it.
#   ./start-node.sh central <root>                  REST and pages on 127.0.0.1:8080
#   ./start-node.sh branch <root> <central root>    REST on 127.0.0.1:8081, host name "branch1"
set -euo pipefail
repo=$(cd "$(dirname "$0")" && pwd)
kind=$1
root=$(realpath -m "$2")
service=$root/caddepot/gardenor-service-latest
mkdir -p "$service"
cp -r "$repo"/build/. "$service"/
cfg=$service/conf/gt_service_main.cfg
set_key() { sed -i "s|^$1=.*|$1=$2|" "$cfg"; }
export PATH=$repo/stubs:$PATH
cd "$service"
case $kind in
  central)
    for env in envA envB; do
      [ -d "$root/caddepot/$env" ] || { mkdir -p "$root/caddepot/$env/apps/app1" "$root/caddepot/$env/userdata/user1"; echo "$env" > "$root/caddepot/$env/readme.txt"; }
    done
    exec mono gts_service.exe ;;
  branch)
    central=$(realpath -m "$3")
    set_key service.type satellite
    set_key service.rest.port 8081
    set_key service.sync.source "$central/caddepot"
    set_key service.sync.interval 1
    # A node on another machine reports under its own name: the branch node gets a host name of
    # its own (a UTS namespace; needs root).
    exec unshare --uts sh -c 'hostname branch1 && exec mono gts_service.exe' ;;
  *) echo "usage: $0 central <root> | branch <root> <central root>" >&2; exit 2 ;;
esac
