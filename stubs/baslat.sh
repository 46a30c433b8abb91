#!/usr/bin/env bash
# Programı Mono altında, gereken vekillerle başlatır: yazıcılar (CUPS), ERP sunucusu (127.0.0.1:ERP_KAPI, 8090),
# barkod okuyucu (socat + ttyshim), PATH'te powershell.exe; ekran yoksa xvfb-run. Argümanlar programa gider (--deneme).
set -uo pipefail
kok=$(cd "$(dirname "$0")/.." && pwd)
exe=$kok/src/bin/Release/net48/PelraNor.exe
[ -f "$exe" ] || dotnet build "$kok/src/PelraNor.csproj" -c Release -nologo -v q || exit 1
bash "$kok/stubs/yazicilar.sh" "${YAZICI_KLASORU:-/tmp/pelranor-yazici}" || exit 1
kapi=${ERP_KAPI:-8090}
erp=
if ! (exec 3<>/dev/tcp/127.0.0.1/$kapi) 2>/dev/null; then
  python3 "$kok/stubs/erp/sunucu.py" "$kapi" > /tmp/pelranor-erp.log 2>&1 & erp=$!
fi
source "$kok/stubs/barkod/barkod.sh" "" > /dev/null || exit 1
trap 'kill $erp $BARKOD_PID 2>/dev/null' EXIT
echo "ERP: localhost:$kapi  kullanıcılar: tek/1234, cok/1234   barkod: printf '8690000000017\\r' > $BARKOD_UC" >&2
export PATH=$kok/stubs:$PATH MONO_IOMAP=all
calistir=(env LD_PRELOAD="$BARKOD_SHIM" mono "$exe" "$@")
if [ -n "${DISPLAY:-}" ]; then "${calistir[@]}"; else xvfb-run -a -s "-screen 0 1600x1000x24" "${calistir[@]}"; fi
