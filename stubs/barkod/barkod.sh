#!/bin/bash
# BARKOD OKUYUCU VEKİLİ — USB seri barkod okuyucunun yerini tutar: socat bir pty çifti açar,
# bir ucu okuyucunun portu (/dev/ttyUSB7; Mono'nun GetPortNames'i listeler), öbür ucu okutma ucu.
# Mono pty'yi ancak ttyshim.c katmanıyla açabildiğinden katman gerekirse derlenir.
# Kullanım:  source stubs/barkod/barkod.sh [katman dizini]     (değişkenleri dışa aktarır)
#       ya da eval "$(stubs/barkod/barkod.sh [katman dizini])"
# Verir:  BARKOD_SHIM  LD_PRELOAD'a verilecek .so   (LD_PRELOAD=$BARKOD_SHIM mono PelraNor.exe)
#         BARKOD_UC    okutma ucu:  printf '8690000000017\r' > "$BARKOD_UC"
#         BARKOD_PID   socat'ın PID'i; iş bitince: kill $BARKOD_PID
# Ortamdan: BARKOD_PORT (varsayılan /dev/ttyUSB7), BARKOD_UC (varsayılan /tmp/pelranor-barkod).
barkod_baslat() {
    local kaynak dizin i
    kaynak=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/ttyshim.c
    dizin=${1:-/tmp/pelranor-barkod.d}
    BARKOD_PORT=${BARKOD_PORT:-/dev/ttyUSB7}
    BARKOD_UC=${BARKOD_UC:-/tmp/pelranor-barkod}
    BARKOD_SHIM=$dizin/libttyshim.so
    mkdir -p "$dizin" || return 1
    if [ ! "$BARKOD_SHIM" -nt "$kaynak" ]; then
        gcc -shared -fPIC -O2 -o "$BARKOD_SHIM" "$kaynak" -ldl >&2 || return 1
    fi
    # Önceki bir koşudan kalan bağlar
    for i in "$BARKOD_PORT" "$BARKOD_UC"; do [ -L "$i" ] && rm -f "$i"; done
    socat pty,raw,echo=0,link="$BARKOD_PORT" pty,raw,echo=0,link="$BARKOD_UC" \
        </dev/null >/dev/null 2>"$dizin/socat.log" &
    BARKOD_PID=$!
    for i in $(seq 50); do
        [ -e "$BARKOD_PORT" ] && [ -e "$BARKOD_UC" ] && break
        kill -0 $BARKOD_PID 2>/dev/null || { echo "socat düştü: $(cat "$dizin/socat.log")" >&2; return 1; }
        sleep 0.1
    done
    [ -e "$BARKOD_PORT" ] && [ -e "$BARKOD_UC" ] || { kill $BARKOD_PID; echo "pty bağları oluşmadı" >&2; return 1; }
    export BARKOD_SHIM BARKOD_UC BARKOD_PID BARKOD_PORT
    printf 'BARKOD_SHIM=%s\nBARKOD_UC=%s\nBARKOD_PID=%s\n' "$BARKOD_SHIM" "$BARKOD_UC" "$BARKOD_PID"
}
barkod_baslat "$@"
