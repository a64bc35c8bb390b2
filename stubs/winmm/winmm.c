/* Reemplazo de winmm.dll (mciSendString de la interfaz de cadenas MCI) para FormReproductorAudio.
 * Abre archivos MP3 con alias (open "<archivo>" type mpegvideo alias X) y atiende play, pause,
 * stop, seek X to N, setaudio X volume to N, status X length/position y close.
 * La duración sale de las cabeceras de las tramas del MP3; la posición sigue al reloj mientras
 * suena. No saca sonido. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <pthread.h>

#define MCIERR_BASE 256
#define MCIERR_UNRECOGNIZED_COMMAND (MCIERR_BASE + 5)
#define MCIERR_INVALID_DEVICE_NAME (MCIERR_BASE + 7)
#define MCIERR_FILE_NOT_FOUND (MCIERR_BASE + 19)
#define MCIERR_DEVICE_OPEN (MCIERR_BASE + 9)
#define MCIERR_MISSING_PARAMETER (MCIERR_BASE + 161)
#define MAX_DISP 8

typedef struct
{
    char alias[64];
    long longitud;   /* ms */
    long posicion;   /* ms, al último cambio de estado */
    double desde;    /* reloj al empezar a sonar; < 0 si no suena */
    int volumen;
} Dispositivo;

static Dispositivo disp[MAX_DISP];
static pthread_mutex_t mtx = PTHREAD_MUTEX_INITIALIZER;

static double Ahora(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

/* Suma la duración de las tramas MPEG audio del archivo (saltando la etiqueta ID3v2). */
static long DuracionMp3(FILE *f)
{
    static const int br1[3][16] = {
        {0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448, 0},
        {0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 0},
        {0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0}};
    static const int br2[2][16] = {
        {0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256, 0},
        {0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0}};
    static const int sr[3] = {44100, 48000, 32000};
    unsigned char h[10];
    double ms = 0;
    long pos = 0;
    if (fread(h, 1, 10, f) == 10 && memcmp(h, "ID3", 3) == 0)
        pos = 10 + ((h[6] & 0x7f) << 21 | (h[7] & 0x7f) << 14 | (h[8] & 0x7f) << 7 | (h[9] & 0x7f)) + ((h[5] & 0x10) ? 10 : 0);
    while (fseek(f, pos, SEEK_SET) == 0 && fread(h, 1, 4, f) == 4)
    {
        int ver = (h[1] >> 3) & 3, capa = 4 - ((h[1] >> 1) & 3), bri = h[2] >> 4, sri = (h[2] >> 2) & 3, pad = (h[2] >> 1) & 1;
        if (h[0] != 0xff || (h[1] & 0xe0) != 0xe0 || ver == 1 || capa == 4 || bri == 0 || bri == 15 || sri == 3)
        {
            pos++;   /* basura entre tramas: buscar la siguiente sincronía */
            continue;
        }
        int mpeg1 = ver == 3;
        int tasa = sr[sri] >> (ver == 3 ? 0 : ver == 2 ? 1 : 2);
        int kbps = mpeg1 ? br1[capa - 1][bri] : br2[capa == 1 ? 0 : 1][bri];
        int muestras = capa == 1 ? 384 : (capa == 3 && !mpeg1) ? 576 : 1152;
        long largo = capa == 1 ? (12L * kbps * 1000 / tasa + pad) * 4 : (long)muestras / 8 * kbps * 1000 / tasa + pad;
        ms += muestras * 1000.0 / tasa;
        pos += largo;
    }
    return (long)(ms + 0.5);
}

static long PosicionActual(Dispositivo *d)
{
    if (d->desde < 0) return d->posicion;
    long p = d->posicion + (long)(Ahora() - d->desde);
    if (p >= d->longitud)   /* llegó al final: se para ahí */
    {
        d->posicion = d->longitud;
        d->desde = -1;
        return d->longitud;
    }
    return p;
}

static void Parar(Dispositivo *d)
{
    d->posicion = PosicionActual(d);
    d->desde = -1;
}

static Dispositivo *Buscar(const char *alias)
{
    for (int i = 0; i < MAX_DISP; i++)
        if (disp[i].alias[0] && strcasecmp(disp[i].alias, alias) == 0) return &disp[i];
    return NULL;
}

/* Parte el comando en palabras; las comillas agrupan. */
static int Partir(char *s, char **pal, int max)
{
    int n = 0;
    while (*s && n < max)
    {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        if (*s == '"')
        {
            pal[n++] = ++s;
            while (*s && *s != '"') s++;
        }
        else
        {
            pal[n++] = s;
            while (*s && *s != ' ' && *s != '\t') s++;
        }
        if (*s) *s++ = 0;
    }
    return n;
}

static long Ejecutar(char **p, int n, char *ret, int lret)
{
    if (n < 2) return MCIERR_MISSING_PARAMETER;
    if (strcasecmp(p[0], "open") == 0)
    {
        const char *alias = NULL;
        for (int i = 2; i + 1 < n; i++)
            if (strcasecmp(p[i], "alias") == 0) alias = p[i + 1];
        if (!alias) alias = p[1];
        if (Buscar(alias)) return MCIERR_DEVICE_OPEN;
        FILE *f = fopen(p[1], "rb");
        if (!f) return MCIERR_FILE_NOT_FOUND;
        long lon = DuracionMp3(f);
        fclose(f);
        for (int i = 0; i < MAX_DISP; i++)
        {
            if (disp[i].alias[0]) continue;
            snprintf(disp[i].alias, sizeof disp[i].alias, "%s", alias);
            disp[i].longitud = lon;
            disp[i].posicion = 0;
            disp[i].desde = -1;
            disp[i].volumen = 1000;
            return 0;
        }
        return MCIERR_DEVICE_OPEN;
    }
    Dispositivo *d = Buscar(p[1]);
    if (!d) return MCIERR_INVALID_DEVICE_NAME;
    if (strcasecmp(p[0], "close") == 0)
        d->alias[0] = 0;
    else if (strcasecmp(p[0], "play") == 0)
    {
        Parar(d);
        if (d->posicion < d->longitud) d->desde = Ahora();
    }
    else if (strcasecmp(p[0], "pause") == 0 || strcasecmp(p[0], "stop") == 0)
        Parar(d);
    else if (strcasecmp(p[0], "seek") == 0 && n >= 4)
    {
        /* seek detiene la reproducción, como en MCI */
        d->desde = -1;
        d->posicion = atol(p[3]);
        if (d->posicion > d->longitud) d->posicion = d->longitud;
        if (d->posicion < 0) d->posicion = 0;
    }
    else if (strcasecmp(p[0], "setaudio") == 0 && n >= 5 && strcasecmp(p[n - 3], "volume") == 0)
        d->volumen = atoi(p[n - 1]);
    else if (strcasecmp(p[0], "status") == 0 && n >= 3)
    {
        char buf[32];
        if (strcasecmp(p[2], "length") == 0) snprintf(buf, sizeof buf, "%ld", d->longitud);
        else if (strcasecmp(p[2], "position") == 0) snprintf(buf, sizeof buf, "%ld", PosicionActual(d));
        else return MCIERR_UNRECOGNIZED_COMMAND;
        if (ret && lret > 0) snprintf(ret, lret, "%s", buf);
    }
    else
        return MCIERR_UNRECOGNIZED_COMMAND;
    return 0;
}

long mciSendString(const char *comando, char *ret, int lret, void *callback)
{
    char copia[1024], *pal[16];
    (void)callback;
    if (ret && lret > 0) ret[0] = 0;
    if (!comando) return MCIERR_MISSING_PARAMETER;
    snprintf(copia, sizeof copia, "%s", comando);
    int n = Partir(copia, pal, 16);
    pthread_mutex_lock(&mtx);
    long r = Ejecutar(pal, n, ret, lret);
    pthread_mutex_unlock(&mtx);
    return r;
}
