#!/bin/sh
# Dükkânın fiş ve etiket yazıcıları yerine geçer: iki CUPS kuyruğu, Fis (varsayılan) ve Etiket; aygıtları
# KLASOR/Fis.prn ve KLASOR/Etiket.prn dosyalarıdır. Her iş dosyayı baştan yazar (cupsd O_TRUNC ile açar),
# dosyada son işin baytları aynen durur. PPD'siz (raw) kuyrukta CUPS 2.4 dosya aygıtına hiçbir şey
# yazmadığından kuyruk, ham işi değiştirmeden geçiren gziptoany süzgeçli küçük bir PPD ile kurulur.
# Kullanım (root): stubs/yazicilar.sh KLASOR — tekrar çalıştırılabilir.
set -e
[ -n "$1" ] || { echo "kullanım: $0 KLASOR" >&2; exit 2; }
mkdir -p "$1"; K=$(cd "$1" && pwd); chmod 777 "$K"
calisiyor() { LC_ALL=C lpstat -r 2>/dev/null | grep -q 'scheduler is running'; }
C=/etc/cups/cups-files.conf
if ! grep -q '^FileDevice Yes' $C; then
  sed -i '/^FileDevice/d' $C; echo 'FileDevice Yes' >> $C
  # cupsd çalışıyorsa ayarı okuması için PID'iyle durdurulur, aşağıda yeniden başlar
  P=$(pidof cupsd || true)
  if [ -n "$P" ]; then kill $P; while kill -0 $P 2>/dev/null; do sleep 0.2; done; fi
fi
if ! calisiyor; then cupsd; until calisiyor; do sleep 0.2; done; fi
PPD=$(mktemp); trap 'rm -f "$PPD"' EXIT
printf '*PPD-Adobe: "4.3"\n*ModelName: "Ham ESC/POS"\n*NickName: "Ham ESC/POS"\n*cupsFilter: "application/vnd.cups-raw 0 gziptoany"\n' > "$PPD"
for Y in Fis Etiket; do lpadmin -p $Y -E -v "file://$K/$Y.prn" -P "$PPD"; done
lpadmin -d Fis
