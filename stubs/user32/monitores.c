/* Reemplazo de EnumDisplayDevicesW de user32.dll, para PerfilColorIcc: cada pantalla de X es
 * un adaptador "\\.\DISPLAYn" (n desde 1; la pantalla por defecto es la principal) con un
 * monitor "\\.\DISPLAYn\Monitor0", cuyo DeviceID es el que usa el reemplazo de mscms.
 * DISPLAY_DEVICEW: cb, DeviceName[32], DeviceString[128], StateFlags, DeviceID[128],
 * DeviceKey[128], con WCHAR de 2 bytes; cb lo pone quien llama. */
#include <X11/Xlib.h>
#include <stdint.h>
#include <stdio.h>

typedef struct
{
    uint32_t cb;
    uint16_t DeviceName[32], DeviceString[128];
    uint32_t StateFlags;
    uint16_t DeviceID[128], DeviceKey[128];
} DISPLAY_DEVICEW;

static void copiar(uint16_t *w, const char *s, int n)
{
    int i = 0;
    for (; s[i] && i < n - 1; i++) w[i] = (unsigned char)s[i];
    w[i] = 0;
}

int EnumDisplayDevicesW(const uint16_t *dispositivo, uint32_t num, DISPLAY_DEVICEW *dd, uint32_t banderas)
{
    if (!dd || dd->cb < sizeof(DISPLAY_DEVICEW)) return 0;
    /* Una sola conexión para todas las llamadas: abrir y cerrar en cada una acaba fallando. */
    static Display *x;
    if (!x) x = XOpenDisplay(NULL);
    if (!x) return 0;
    int pantallas = ScreenCount(x), principal = DefaultScreen(x);
    char t[160];
    int n = (int)num + 1;
    if (dispositivo)
    {
        /* Monitores del adaptador "\\.\DISPLAYn": uno solo. */
        char a[64];
        int i = 0;
        for (; dispositivo[i] && i < 63; i++) a[i] = (char)dispositivo[i];
        a[i] = 0;
        if (num != 0 || sscanf(a, "\\\\.\\DISPLAY%d", &n) != 1 || n < 1 || n > pantallas) return 0;
        snprintf(t, sizeof t, "%s\\Monitor0", a);
        copiar(dd->DeviceName, t, 32);
        copiar(dd->DeviceString, "Monitor PnP generico (X11)", 128);
        dd->StateFlags = 0x1 | 0x2;                         /* ACTIVE | ATTACHED */
        snprintf(t, sizeof t, "MONITOR\\X11S%04d\\{4d36e96e-e325-11ce-bfc1-08002be10318}\\%04d", n - 1, n - 1);
        copiar(dd->DeviceID, t, 128);
        snprintf(t, sizeof t, "\\Registry\\Machine\\System\\CurrentControlSet\\Control\\Class\\{4d36e96e-e325-11ce-bfc1-08002be10318}\\%04d", n - 1);
        copiar(dd->DeviceKey, t, 128);
        return 1;
    }
    if (n > pantallas) return 0;
    snprintf(t, sizeof t, "\\\\.\\DISPLAY%d", n);
    copiar(dd->DeviceName, t, 32);
    copiar(dd->DeviceString, "Pantalla X11", 128);
    dd->StateFlags = 0x1 | (n - 1 == principal ? 0x4 : 0);  /* ATTACHED_TO_DESKTOP | PRIMARY_DEVICE */
    snprintf(t, sizeof t, "X11\\SCREEN_%d", n - 1);
    copiar(dd->DeviceID, t, 128);
    snprintf(t, sizeof t, "\\Registry\\Machine\\System\\CurrentControlSet\\Control\\Video\\X11\\%04d", n - 1);
    copiar(dd->DeviceKey, t, 128);
    return 1;
}
