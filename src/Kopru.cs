namespace PelraNor;

// Her belgeye eklenen köprü betiği: sayfa ile program arasındaki iletişim.
internal static class Kopru
{
    // Her sayfada Ctrl+T yeni sekme, Ctrl+W sekmeyi kapatır; yalnız ERP kökeninde window.Kabuk nesnesi kurulur:
    // Kabuk.gonder(cmd, alanlar) komutu programa iletir, programın olayları 'kabuk' DOM olayıyla gelir.
    internal static string BetikOlustur(string firmaKodu, string surum, string erpKoken) =>
        "(function(){if(window.__kabukKopru)return;window.__kabukKopru=1;" +
        "function yolla(m){try{window.chrome.webview.postMessage(JSON.stringify(m));}catch(x){}}" +
        "window.addEventListener('keydown',function(e){if(!e.ctrlKey||e.altKey||e.shiftKey)return;var k=(e.key||'').toLowerCase();" +
        "if(k==='t'){e.preventDefault();yolla({cmd:'yeni_sekme'});}else if(k==='w'){e.preventDefault();yolla({cmd:'sekme_kapat'});}},true);" +
        "if(location.origin!==" + AnaForm.JsMetin(erpKoken) + ")return;" +
        "window.Kabuk=Object.freeze({firmaKodu:" + AnaForm.JsMetin(firmaKodu) + ",surum:" + AnaForm.JsMetin(surum) + "," +
        "gonder:function(cmd,alanlar){var m={};for(var a in alanlar||{})m[a]=alanlar[a];m.cmd=cmd;yolla(m);}});" +
        "window.chrome.webview.addEventListener('message',function(e){window.dispatchEvent(new CustomEvent('kabuk',{detail:e.data}));});" +
        "})();";
}
