/* Reemplazo de user32.dll para la pantalla:
 * - GetDC/ReleaseDC: el DC de la pantalla que usa GammaRampControl con la rampa de libgdi32.
 * - DisplayConfig (GetDisplayConfigBufferSizes, QueryDisplayConfig, DisplayConfigGetDeviceInfo,
 *   DisplayConfigSetDeviceInfo), para DetectorHdr: un monitor (adaptador 1, origen 0, destino 1)
 *   en el origen del escritorio. Su modo de color es la variable VELMERA_MODO_COLOR ("sdr",
 *   "hdr", "acm" o "hdr+acm"; sin ella, sdr), que DisplayConfigSetDeviceInfo reescribe al
 *   cambiarlo. El panel admite HDR salvo si el modo puesto desde fuera es solo "acm".
 *   VELMERA_MODO_COLOR_API=antigua: Windows anterior a 11 24H2 (sin los tipos 15, 16 y 17).
 *   VELMERA_MODO_COLOR_FIJO=1: DisplayConfigSetDeviceInfo lo rechaza todo (ERROR_ACCESS_DENIED). */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *GetDC(void *hwnd)
{
    (void)hwnd;
    return (void *)(intptr_t)0x5dc;
}

int ReleaseDC(void *hwnd, void *dc)
{
    (void)hwnd;
    return dc != NULL;
}

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

static int hdr, wcg, panelHdr = 1;
static char visto[32] = "?";

/* Lee el modo de la variable; si alguien la cambió desde fuera, el panel cambia con ella. */
static void Leer(void)
{
    const char *m = getenv("VELMERA_MODO_COLOR");
    if (m == NULL || *m == '\0') m = "sdr";
    hdr = strstr(m, "hdr") != NULL;
    wcg = strstr(m, "acm") != NULL;
    if (strcmp(m, visto) != 0) panelHdr = hdr || !wcg;
    snprintf(visto, sizeof visto, "%s", m);
}

static void Escribir(void)
{
    snprintf(visto, sizeof visto, "%s", hdr && wcg ? "hdr+acm" : hdr ? "hdr" : wcg ? "acm" : "sdr");
    setenv("VELMERA_MODO_COLOR", visto, 1);
}

static int Antigua(void)
{
    const char *a = getenv("VELMERA_MODO_COLOR_API");
    return a != NULL && strcmp(a, "antigua") == 0;
}

int GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *rutas, uint32_t *modos)
{
    (void)flags;
    if (rutas == NULL || modos == NULL) return ERROR_INVALID_PARAMETER;
    *rutas = 1;
    *modos = 2;
    return 0;
}

/* DISPLAYCONFIG_PATH_INFO son 18 UINT32; DISPLAYCONFIG_MODE_INFO, 16. */
int QueryDisplayConfig(uint32_t flags, uint32_t *nr, uint32_t *ruta, uint32_t *nm, uint32_t *modo, void *topologia)
{
    (void)flags; (void)topologia;
    if (nr == NULL || nm == NULL || ruta == NULL || modo == NULL) return ERROR_INVALID_PARAMETER;
    if (*nr < 1 || *nm < 2) return ERROR_INSUFFICIENT_BUFFER;
    memset(ruta, 0, 18 * 4);
    memset(modo, 0, 2 * 16 * 4);
    ruta[0] = 1;  ruta[2] = 0; ruta[3] = 0; ruta[4] = 1;   /* origen: adaptador, id, modo 0, en uso */
    ruta[5] = 1;  ruta[7] = 1; ruta[8] = 1;                /* destino: adaptador, id, modo 1 */
    ruta[10] = 1; ruta[11] = 1; ruta[14] = 1;              /* sin rotar, sin escalar, progresivo */
    ruta[15] = 1; ruta[16] = 1; ruta[17] = 1;              /* disponible, en uso, ruta activa */
    modo[0] = 1;  modo[1] = 0; modo[2] = 1;                /* modo de origen; posición (0,0) */
    modo[16] = 2; modo[17] = 1; modo[18] = 1;              /* modo de destino */
    *nr = 1;
    *nm = 2;
    return 0;
}

/* Cabecera: tipo, tamaño, adaptador (2), id; después los campos de cada tipo. */
static int Destino(const uint32_t *h)
{
    return h != NULL && h[2] == 1 && h[3] == 0 && h[4] == 1;
}

int DisplayConfigGetDeviceInfo(uint32_t *h)
{
    if (!Destino(h)) return ERROR_INVALID_PARAMETER;
    Leer();
    if (h[0] == 9 && h[1] == 32)
    {
        /* advancedColorSupported, advancedColorEnabled, wideColorEnforced */
        h[5] = 1 | ((hdr || wcg) ? 2 : 0) | ((wcg && !hdr) ? 4 : 0);
        h[6] = 0;
        h[7] = hdr ? 10 : 8;
        return 0;
    }
    if (h[0] == 15 && h[1] == 36 && !Antigua())
    {
        /* supported, active, hdrSupported, hdrUserEnabled, wideColorSupported, wideColorUserEnabled */
        h[5] = 1 | ((hdr || wcg) ? 2 : 0) | (panelHdr ? 16 : 0) | (hdr ? 32 : 0) | 64 | (wcg ? 128 : 0);
        h[6] = 0;
        h[7] = hdr ? 10 : 8;
        h[8] = hdr ? 2 : wcg ? 1 : 0;
        return 0;
    }
    return ERROR_INVALID_PARAMETER;
}

int DisplayConfigSetDeviceInfo(uint32_t *h)
{
    if (!Destino(h) || h[1] != 24) return ERROR_INVALID_PARAMETER;
    const char *fijo = getenv("VELMERA_MODO_COLOR_FIJO");
    if (fijo != NULL && *fijo != '\0' && strcmp(fijo, "0") != 0) return ERROR_ACCESS_DENIED;
    Leer();
    int encender = h[5] & 1;
    if (h[0] == 10)
    {
        /* Un solo interruptor: al encender, HDR si el panel lo admite; si no, gestión automática. */
        if (!encender) hdr = wcg = 0;
        else if (!hdr && !wcg) { if (panelHdr) hdr = 1; else wcg = 1; }
    }
    else if (h[0] == 16 && !Antigua() && panelHdr) hdr = encender;
    else if (h[0] == 17 && !Antigua()) wcg = encender;
    else return ERROR_INVALID_PARAMETER;
    Escribir();
    return 0;
}
