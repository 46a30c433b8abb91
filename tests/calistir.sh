#!/usr/bin/env bash
# Derler, vekilleri (yazıcılar, ERP sunucusu, barkod okuyucu) kurar ve bütün testleri Mono + Xvfb altında çalıştırır.
# Son satır: "N passed, N failed"; bir test düşerse çıkış kodu sıfırdan farklıdır.
set -uo pipefail
kok=$(cd "$(dirname "$0")/.." && pwd)
cd "$kok"
dotnet build tests/PelraNor.Tests/PelraNor.Tests.csproj -c Release -nologo -v q || exit 1
gecici=$(mktemp -d /tmp/pelranor-test.XXXXXX)
export HOME=$gecici/ev XDG_DATA_HOME=$gecici/ev/veri XDG_CONFIG_HOME=$gecici/ev/ayar
mkdir -p "$HOME"
export YAZICI_KLASORU=$gecici/yazici
bash stubs/yazicilar.sh "$YAZICI_KLASORU" || exit 1
export ERP_KAPI=$(python3 -c 'import socket;s=socket.socket();s.bind(("127.0.0.1",0));print(s.getsockname()[1])')
python3 stubs/erp/sunucu.py "$ERP_KAPI" "Test Sunucusu" > "$gecici/erp.log" 2>&1 &
erp=$!
source stubs/barkod/barkod.sh "$gecici/barkod" > /dev/null || exit 1
trap 'kill $erp $BARKOD_PID 2>/dev/null' EXIT
export PATH=$kok/stubs:$PATH LD_LIBRARY_PATH=$kok/src/bin/Release/net48 MONO_IOMAP=all
konsol=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe 2>/dev/null || find / -path '*xunit.runner.console/2.9.3/tools/net472/xunit.console.exe' 2>/dev/null | head -1)
xvfb-run -a -s "-screen 0 1600x1000x24" env LD_PRELOAD="$BARKOD_SHIM" mono "$konsol" \
  tests/PelraNor.Tests/bin/Release/net48/PelraNor.Tests.dll -parallel none -noshadow -xml "$gecici/sonuc.xml" "$@"
kod=$?
gecen=$(grep -o '<test [^>]*result="Pass"' "$gecici/sonuc.xml" 2>/dev/null | wc -l)
dusen=$(grep -o '<test [^>]*result="Fail"' "$gecici/sonuc.xml" 2>/dev/null | wc -l)
echo "$gecen passed, $dusen failed"
[ "$kod" -eq 0 ] && [ "$dusen" -eq 0 ] && [ "$gecen" -gt 0 ]
