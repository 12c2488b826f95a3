#!/usr/bin/env bash
# The start command on Linux: sets up the machine (stubs/setup.sh), builds if needed, lays out the
# installed copy in run/ as the installer would (run/PrireLix/PrireLix.exe, data in
# run/PrireLix/Data, the WinSCP adapter stand-in in run/PrireLix/WinSCP), registers the service through the sc stand-in exactly as Installer.Install
# does, and opens the manager under that working directory. Start service in its header then
# starts the service under mono-service.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
build="$top/src/bin/Debug/net48"
[ -f "$build/PrireLix.exe" ] || bash "$top/stubs/setup.sh" dotnet build "$top/PrireLix.slnx"
mkdir -p "$top/run/PrireLix/Data" "$top/run/PrireLix/WinSCP"
cp "$top"/stubs/WinSCP/bin/Debug/net48/* "$top/run/PrireLix/WinSCP/"
cd "$top/run"
bash "$top/stubs/setup.sh" bash -c '
  if [ ! -f /etc/mono/registry/LocalMachine/system/currentcontrolset/services/prirelix/values.xml ]; then
    sc.exe create PrireLix binPath= "\"PrireLix/PrireLix.exe\" --service" start= demand obj= "NT AUTHORITY\\NetworkService" DisplayName= "PrireLix"
    sc.exe sidtype PrireLix unrestricted
    sc.exe failure PrireLix reset= 86400 actions= restart/60000/restart/60000/restart/300000
    sc.exe config PrireLix start= auto
    sc.exe description PrireLix "Daily backup retention and inventory for PrireLix."
  fi
  # As the ServiceController stand-in: running while the lock names a mono-service process.
  pid=$(cat /tmp/scm-prirelix.lock 2>/dev/null || true)
  if ! grep -qs mono-service "/proc/$pid/cmdline"; then cp "'"$build"'"/*.exe PrireLix/; fi
  exec mono "'"$build"'/PrireLix.exe" "$@"' start "$@"
