#!/usr/bin/env python3
# Restoran ERP web sunucusunun yerine geçer (taklit): giriş, "oturum başka yerde açık" sorusu, firma seçimi,
# ana sayfa, kasa (POS) ekranı, fiş sayfası, belgeler, çıkış ve yerel sunucu kimliği. Yalnız 127.0.0.1'de dinler.
# Kullanım: python3 sunucu.py KAPI [AD]   (veriler: yanındaki veri.json)
import datetime, html, json, os, secrets, sys, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERI = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'veri.json'), encoding='utf-8'))
AD = sys.argv[2] if len(sys.argv) > 2 else 'Yerel Sunucu'
OTURUMLAR = {}   # oturum kimliği -> {'k': kullanıcı, 'b': onay bekleyen giriş, 'f': firma, 's': şube, 'y': yıllar}
KILIT = threading.Lock()
e = html.escape
HTML, JSON = 'text/html; charset=utf-8', 'application/json'
hp = lambda h: f'<p style="color:#b02a37">{e(h)}</p>' if h else ''   # hata satırı


def sayfa(baslik, govde, koyu=False):
    renk = 'background:#1b1f2a;color:#e8eaf0' if koyu else 'background:#f4f6fa;color:#1d2033'
    return (f'<!doctype html><html lang="tr"><head><meta charset="utf-8"><title>{e(baslik)}</title>'
            '<style>a{color:#6c8ef5}button{margin:3px;padding:6px 10px}</style></head>'
            f'<body style="font-family:sans-serif;margin:20px;{renk}">{govde}</body></html>')


def giris(h=''):
    return sayfa('Giriş', f'<h2>{e(AD)} — Giriş</h2>{hp(h)}<form id="loginForm" method="post" action="/index">'
                 '<input id="kullaniciadi" name="kullaniciadi" placeholder="Kullanıcı adı"> '
                 '<input id="sifre" name="sifre" type="password" placeholder="Şifre"> '
                 '<button name="giris" value="1">Giriş</button></form>')


def firmalar(k):
    return VERI['kullanicilar'][k]['firmalar'] if k in VERI['kullanicilar'] else []


def firma_bul(k, fid):
    return next((f for f in firmalar(k) if f['id'] == fid), None)


def bilgi(o):
    f = firma_bul(o['k'], o['f'])
    s = next(x['ad'] for x in f['subeler'] if x['id'] == o['s'])
    return f, s, f'Kullanıcı: {e(o["k"])} · Firma: {e(f["ad"])} · Şube: {e(s)} · Yıllar: {e(", ".join(o["y"]))}'


# Şube ve yıl listeleri firma seçilince sunucudan (subeler?firma=ID) doldurulur; hiçbiri önceden seçili değil.
# Dinleyici formdan önce, belgeye kurulur: firma kutusu daha sayfa yüklenirken değişse de liste gelir.
FIRMA_JS = '''<script>
document.addEventListener('change',function(ev){if(ev.target.id!=='secili_firma')return;var v=ev.target.value;
function bos(){var k=[document.getElementById('secili_sube'),document.getElementById('secili_yillar')];k.forEach(function(x){if(x)x.innerHTML=''});return k;}
bos();if(!v)return;
fetch('/subeler?firma='+encodeURIComponent(v)).then(function(r){return r.json()}).then(function(j){
var k=bos();k[0].add(new Option('',''));
j.subeler.forEach(function(s){k[0].add(new Option(s.ad,s.id))});j.yillar.forEach(function(y){k[1].add(new Option(y,y))});});});
</script>'''


def firma_sayfa(o, h=''):
    fs = ''.join(f'<option value="{e(f["id"])}">{e(f["ad"])}</option>' for f in firmalar(o['k']))
    return sayfa('Firma Seçimi', f'<h2>Firma seçimi</h2>{hp(h)}{FIRMA_JS}<form id="firmaSecForm" method="post" action="/index">'
                 f'<select id="secili_firma" name="secili_firma"><option value=""></option>{fs}</select> '
                 '<select id="secili_sube" name="secili_sube"></select> '
                 '<select id="secili_yillar" name="secili_yillar" multiple></select> '
                 '<button name="firma_sec" value="1">Devam</button></form>')


BELGELER = '<a href="/belge/rapor.pdf">Rapor (PDF)</a> · <a href="/belge/rapor.csv">Rapor (CSV)</a> · <a href="/logout">Çıkış</a>'

# Kasa ekranı yalnız köprüyü (window.Kabuk ve 'kabuk' olayları) kullanır; her komut için bir düğme.
POS_JS = r'''<script>
var F={satirlar:[{metin:document.body.dataset.firma,hiza:'orta',kalin:true,buyuk:true},'Masa 5','2 x Adana Kebap    240,00','1 x Ayran           30,00',{metin:'Toplam 270,00',hiza:'sag',kalin:true}],kes:true};
var E={satirlar:[{metin:'ETİKET',hiza:'orta',kalin:true},'Adana Kebap','8690000000017'],kes:true};
var D=[['ping','Ping'],['yazicilar','Yazıcılar'],['fis_yazdir','Fiş yazdır',F],['etiket_yazdir','Etiket yazdır',E],
['ham_yazdir','Ham yazdır (metin)',{veri:'Satır 1\\nSatır 2\\n'}],['ham_yazdir','Ham yazdır (base64)',{veri:btoa('\x1b@Base64 deneme\n\n\n\x1dV\x00'),base64:true},'ham_yazdir64'],
['url_yazdir','Fiş sayfasını yazdır',{url:location.origin+'/fis.php?en=58&yaz=1'}],['sayfa_yazdir','Sayfayı yazdır (sessiz)'],
['sayfa_yazdir','Sayfayı yazdır (pencereli)',{sessiz:false},'sayfa_yazdir_pencere'],['yeni_sekme','Yeni sekme'],['sekme_kapat','Sekmeyi kapat'],
['program_menu','Program menüsü'],['log','Günlüğe yaz',{metin:'Kasa ekranından deneme'}],['deneme_menu','Deneme menüsü'],['deneme_cikis','Deneme çıkışı']];
function yaz(t){var li=document.createElement('li');li.textContent=t;document.getElementById('olaylar').appendChild(li)}
document.getElementById('kopru').textContent=window.Kabuk?'Köprü hazır (firma kodu '+Kabuk.firmaKodu+', sürüm '+Kabuk.surum+')':'köprü yok';
D.forEach(function(d){var b=document.createElement('button');b.id=d[3]||d[0];b.textContent=d[1];
b.onclick=function(){if(!window.Kabuk){yaz('köprü yok');return}Kabuk.gonder(d[0],d[2]||{})};document.getElementById('dugmeler').appendChild(b)});
window.addEventListener('kabuk',function(ev){yaz(JSON.stringify(ev.detail))});
</script>'''


def pos(o):
    f, s, b = bilgi(o)
    return sayfa('Kasa', f'<h2>Kasa — {e(f["ad"])} / {e(s)}</h2><p>{b}</p><p id="kopru"></p><div id="dugmeler"></div>'
                 '<div><button id="acilir" onclick="var w=window.open(\'\');w.document.write(\'<h1>Açılır pencere</h1><p>window.open ile açıldı.</p>\');w.document.close()">Açılır pencere</button>'
                 '<button id="tam_ekran" onclick="document.fullscreenElement?document.exitFullscreen():document.documentElement.requestFullscreen()">Tam ekran</button></div>'
                 f'<p><a id="yeni_pencere" href="/index" target="_blank">Ana sayfa (yeni pencere)</a> · {BELGELER}</p>'
                 '<h3>Olaylar</h3><ul id="olaylar"></ul>' + POS_JS,
                 koyu=True).replace('<body ', f'<body data-firma="{e(f["ad"])}" ', 1)


def fis(o, q):
    f, s, _ = bilgi(o)
    try: en = max(40, min(210, int(q.get('en', ['80'])[0])))
    except ValueError: en = 80

    def sat(a, b=''):
        return f'<div style="display:flex;justify-content:space-between"><span>{e(a)}</span><span>{e(b)}</span></div>'
    govde = (f'<div style="text-align:center;font-weight:bold;font-size:15px">{e(f["ad"])}</div>'
             f'<div style="text-align:center">{e(s)} · {datetime.datetime.now():%d.%m.%Y %H:%M}</div><hr>'
             + sat('2 x Adana Kebap', '240,00') + sat('1 x Ayran', '30,00') + '<hr>' + sat('TOPLAM', '270,00')
             + f'<p>Kasiyer: {e(o["k"])}</p>')
    yaz = "<script>addEventListener('load',function(){window.print()})</script>" if q.get('yaz') == ['1'] else ''
    return (f'<!doctype html><html lang="tr"><head><meta charset="utf-8"><title>Fiş</title></head>'
            f'<body style="margin:0;padding:2mm;box-sizing:border-box;width:{en}mm;font:12px monospace;background:#fff">{govde}{yaz}</body></html>')


def pdf(satirlar):
    # Tek sayfalık PDF elle kurulur; xref konumları bayt bayt hesaplanır (Helvetica/WinAnsi: ğ ı ş sadeleştirilir).
    tr = str.maketrans('ğışĞİŞ', 'gisGIS')
    akis = ('BT /F1 14 Tf 50 790 Td 20 TL ' + ' '.join('(%s) Tj T*' % s.translate(tr).replace('\\', '\\\\')
            .replace('(', '\\(').replace(')', '\\)') for s in satirlar) + ' ET').encode('latin-1', 'replace')
    nes = [b'<</Type/Catalog/Pages 2 0 R>>', b'<</Type/Pages/Kids[3 0 R]/Count 1>>',
           b'<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>',
           b'<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>',
           b'<</Length %d>>\nstream\n' % len(akis) + akis + b'\nendstream']
    v, yer = b'%PDF-1.4\n', []
    for i, n in enumerate(nes, 1):
        yer.append(len(v))
        v += b'%d 0 obj\n' % i + n + b'\nendobj\n'
    x = len(v)
    v += b'xref\n0 %d\n0000000000 65535 f \n' % (len(nes) + 1) + b''.join(b'%010d 00000 n \n' % y for y in yer)
    return v + b'trailer\n<</Size %d/Root 1 0 R>>\nstartxref\n%d\n%%%%EOF\n' % (len(nes) + 1, x)


def yanit(yol, q, form, o, sid):
    if yol == '/subeler':
        f = firma_bul(o.get('k'), q.get('firma', [''])[0])
        return (200, json.dumps({'subeler': f['subeler'], 'yillar': f['yillar']}), JSON) if f else (403, '{}', JSON)
    if yol in ('/logout', '/logout.php'):
        o.clear()
        return 200, giris()
    if yol in ('/', '/index'):
        if form is not None:
            al = lambda a: form.get(a, [''])[0]
            if 'kullaniciadi' in form:
                k = al('kullaniciadi')
                if VERI['kullanicilar'].get(k, {}).get('sifre') != al('sifre'):
                    return 200, giris('Kullanıcı adı veya şifre hatalı.')
                o.clear()
                o['b' if any(x.get('k') == k for i, x in OTURUMLAR.items() if i != sid) else 'k'] = k
            elif 'devam' in form and o.get('b'):
                # Devam: aynı kullanıcının başka yerdeki oturumları kapatılır
                for i in [i for i, x in OTURUMLAR.items() if x.get('k') == o['b'] and i != sid]: del OTURUMLAR[i]
                o['k'] = o.pop('b')
            elif 'secili_firma' in form and o.get('k'):
                f, s, y = firma_bul(o['k'], al('secili_firma')), al('secili_sube'), form.get('secili_yillar', [])
                if not (f and any(x['id'] == s for x in f['subeler']) and y and set(y) <= {str(v) for v in f['yillar']}):
                    return 200, firma_sayfa(o, 'Firma, şube ve en az bir yıl seçin.')
                o.update(f=f['id'], s=s, y=y)
            return 303, '', HTML, [('Location', '/index')]
        if q.get('vazgec'): o.pop('b', None)
        if o.get('b'):
            return 200, sayfa('Oturum Açık', '<h2>Oturum başka yerde açık</h2>'
                              f'<p><b>{e(o["b"])}</b> kullanıcısının başka bir cihazda açık oturumu var. Devam ederseniz o oturum kapanır.</p>'
                              '<form id="soSecimForm" method="post" action="/index"><button name="devam" value="1">Devam et</button> '
                              '<a href="/index?vazgec=1">Vazgeç</a></form>')
        if not o.get('k'): return 200, giris()
        if not o.get('f'): return 200, firma_sayfa(o)
        f, s, b = bilgi(o)
        return 200, sayfa('Ana Sayfa', f'<h2>{e(f["ad"])}</h2><p>{b}</p><p><a href="/pos/pos.php">Kasa ekranı</a> · {BELGELER}</p>')
    if yol == '/pos/pos.php':
        return (200, pos(o)) if o.get('f') else (303, '', HTML, [('Location', '/index')])
    if yol in ('/fis.php', '/belge/rapor.pdf', '/belge/rapor.csv'):
        if not o.get('f'): return 403, sayfa('Yasak', '<h2>Oturum yok</h2>')
        if yol == '/fis.php': return 200, fis(o, q)
        f, s, _ = bilgi(o)
        t = f'{datetime.datetime.now():%d.%m.%Y %H:%M}'
        if yol.endswith('.pdf'):
            return 200, pdf(['Satis Raporu', f'Firma: {f["ad"]} / {s}', f'Kullanici: {o["k"]}', f'Tarih: {t}']), 'application/pdf'
        csv = '\ufeffFirma;Şube;Kullanıcı;Tarih;Toplam\r\n' + ';'.join([f['ad'], s, o['k'], t, '270,00']) + '\r\n'
        return 200, csv, 'text/csv; charset=utf-8', [('Content-Disposition', 'attachment; filename="rapor.csv"')]
    return 404, sayfa('Bulunamadı', '<h2>404 — Sayfa bulunamadı</h2>')


class Isleyici(BaseHTTPRequestHandler):
    def do_GET(self): self.isle(None)

    def do_POST(self):
        n = int(self.headers.get('Content-Length') or 0)
        self.isle(urllib.parse.parse_qs(self.rfile.read(n).decode('utf-8', 'replace'), keep_blank_values=True))

    def isle(self, form):
        u = urllib.parse.urlsplit(self.path)
        if u.path == '/yerel/kimlik.php':
            return self.gonder((200, json.dumps({'HizliRestoranSunucu': True, 'ad': AD}), JSON), None)
        c = dict(p.strip().split('=', 1) for p in self.headers.get('Cookie', '').split(';') if '=' in p)
        with KILIT:
            sid = c.get('oturum', '')
            yeni = sid not in OTURUMLAR
            if yeni:
                sid = secrets.token_hex(16)
                OTURUMLAR[sid] = {}
            r = yanit(u.path, urllib.parse.parse_qs(u.query), form, OTURUMLAR[sid], sid)
        self.gonder(r, sid if yeni else None)

    def gonder(self, r, cerez):
        kod, govde, tur, ek = tuple(r) + (HTML, [])[len(r) - 2:]   # (kod, gövde[, tür[, ek başlıklar]])
        govde = govde.encode() if isinstance(govde, str) else govde
        self.send_response(kod)
        for a, b in [('Content-Type', tur), ('Content-Length', str(len(govde)))] + ek:
            self.send_header(a, b)
        if cerez: self.send_header('Set-Cookie', f'oturum={cerez}; HttpOnly; Path=/; SameSite=Lax')
        self.end_headers()
        self.wfile.write(govde)


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Isleyici).serve_forever()
