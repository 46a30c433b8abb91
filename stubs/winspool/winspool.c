/* winspool.drv (Windows yazdırma kuyruğu) yerine geçer (Mono, Linux): yalnız Yazici.cs'in çağırdığı
   işlevler. Adlar UTF-8 char* gelir (Mono'da CharSet.Auto). OpenPrinter CUPS'un bilmediği yazıcıda
   başarısız olur; işin baytları EndDocPrinter'a dek bellekte toplanır, sonra CUPS'a değiştirilmeden ham
   (application/vnd.cups-raw) iş olarak, belge adıyla gider.
   Derleme: gcc -shared -fPIC -O2 -o libwinspool.drv.so winspool.c -lcups (PelraNor.exe'nin yanına) */
#include <cups/cups.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *ad, *belge, *veri; size_t uzunluk; } Yazici;
typedef struct { const char *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1;

int OpenPrinter(const char *ad, Yazici **h, void *varsayilan)
{
    cups_dest_t *d = ad && *ad ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, ad, NULL) : NULL;
    if (!d) return 0;
    cupsFreeDests(1, d);
    *h = calloc(1, sizeof(Yazici));
    (*h)->ad = strdup(ad);
    return 1;
}

unsigned StartDocPrinter(Yazici *y, unsigned seviye, DOC_INFO_1 *b)
{
    free(y->belge);
    y->belge = strdup(b && b->pDocName ? b->pDocName : "");
    y->uzunluk = 0;
    return 1;
}

int StartPagePrinter(Yazici *y) { return 1; }
int EndPagePrinter(Yazici *y) { return 1; }

int WritePrinter(Yazici *y, const void *veri, unsigned n, unsigned *yazilan)
{
    char *t = realloc(y->veri, y->uzunluk + n + 1);
    *yazilan = 0;
    if (!t) return 0;
    memcpy(t + y->uzunluk, veri, n);
    y->veri = t;
    y->uzunluk += n;
    *yazilan = n;
    return 1;
}

int EndDocPrinter(Yazici *y)
{
    int is = cupsCreateJob(CUPS_HTTP_DEFAULT, y->ad, y->belge ? y->belge : "", 0, NULL);
    if (!is) return 0;
    int ok = cupsStartDocument(CUPS_HTTP_DEFAULT, y->ad, is, y->belge, CUPS_FORMAT_RAW, 1) == HTTP_STATUS_CONTINUE
          && cupsWriteRequestData(CUPS_HTTP_DEFAULT, y->veri ? y->veri : "", y->uzunluk) == HTTP_STATUS_CONTINUE;
    ok = cupsFinishDocument(CUPS_HTTP_DEFAULT, y->ad) == IPP_STATUS_OK && ok;
    y->uzunluk = 0;
    return ok;
}

int ClosePrinter(Yazici *y)
{
    if (!y) return 0;
    free(y->ad); free(y->belge); free(y->veri); free(y);
    return 1;
}
