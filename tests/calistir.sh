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
dll=tests/PelraNor.Tests/bin/Release/net48/PelraNor.Tests.dll
xvfb-run -a -s "-screen 0 1600x1000x24" env LD_PRELOAD="$BARKOD_SHIM" mono "$konsol" "$dll" -notrait Ag=evet \
  -parallel none -noshadow -noappdomain -xml "$gecici/sonuc.xml" "$@"
kod=$?
# Ağda arama yalnız bu koşu için kurulan ad alanında: a (program) ile b (deneme sunucusu) bir veth çiftiyle bağlı
if [ $# -eq 0 ]; then
  a=pelranor-a$$ b=pelranor-b$$
  ip netns add $a && ip netns add $b && ip link add va$$ type veth peer name vb$$ && ip link set va$$ netns $a && ip link set vb$$ netns $b
  ip -n $a addr add 10.77.0.1/24 dev va$$; ip -n $b addr add 10.77.0.2/24 dev vb$$
  for n in $a $b; do ip -n $n link set lo up; done; ip -n $a link set va$$ up; ip -n $b link set vb$$ up
  ip netns exec $b python3 stubs/erp/sunucu.py 8080 "Ağ Sunucusu" > /dev/null 2>&1 & s1=$!
  ip netns exec $b socat TCP-LISTEN:8080,bind=10.77.0.2,fork,reuseaddr TCP:127.0.0.1:8080 & s2=$!
  sleep 1
  AG_SUNUCU=10.77.0.2:8080 ip netns exec $a mono "$konsol" "$dll" -trait Ag=evet -noshadow -noappdomain -xml "$gecici/ag.xml" || kod=1
  kill $s1 $s2; ip netns del $a; ip netns del $b
fi
gecen=$(cat "$gecici"/*.xml 2>/dev/null | grep -o '<test [^>]*result="Pass"' | wc -l)
dusen=$(cat "$gecici"/*.xml 2>/dev/null | grep -o '<test [^>]*result="Fail"' | wc -l)
echo "$gecen passed, $dusen failed"
[ "$kod" -eq 0 ] && [ "$dusen" -eq 0 ] && [ "$gecen" -gt 0 ]
