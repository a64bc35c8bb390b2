/* Reemplazo de mscms.dll (sistema de color de Windows), solo lo que usa PerfilColorIcc:
 * GetColorDirectoryW, InstallColorProfileW, UninstallColorProfileW, WcsSetUsePerUserProfiles,
 * WcsAssociateColorProfileWithDevice, WcsDisassociateColorProfileFromDevice y
 * WcsSetDefaultColorProfile.
 * La carpeta de color es $VELMERA_DIR_COLOR (por defecto /tmp/velmera-color; se crea si falta).
 * Instalar copia el archivo allí y desinstalar lo borra. Las asociaciones se guardan en
 * <carpeta>/asociaciones.txt, una por línea: "<tipo> <ámbito>\t<dispositivo>\t<perfil>", con
 * tipo A = asociado, P = predeterminado, U = usar los perfiles del usuario (perfil vacío).
 * Las cadenas llegan en UTF-16, como las manda Mono con CharSet.Unicode. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAXL 512
#define MAXE 256

typedef struct { char tipo[8], disp[MAXL], perfil[MAXL]; } entrada;
static entrada tabla[MAXE];
static int nt;

static const char *carpeta(void)
{
    const char *d = getenv("VELMERA_DIR_COLOR");
    if (!d || !*d) d = "/tmp/velmera-color";
    mkdir(d, 0755);
    return d;
}

/* UTF-16 -> UTF-8 (sin pares sustitutos: los nombres que llegan son del plano básico). */
static void a_utf8(const uint16_t *w, char *s, size_t n)
{
    size_t k = 0;
    for (; w && *w && k + 4 < n; w++)
    {
        unsigned c = *w;
        if (c < 0x80) s[k++] = c;
        else if (c < 0x800) { s[k++] = 0xC0 | c >> 6; s[k++] = 0x80 | (c & 63); }
        else { s[k++] = 0xE0 | c >> 12; s[k++] = 0x80 | (c >> 6 & 63); s[k++] = 0x80 | (c & 63); }
    }
    s[k] = 0;
}

/* Ruta en la carpeta de color del perfil dado por nombre o por ruta completa. */
static void ruta_instalada(const uint16_t *w, char *ruta, char *nombre)
{
    char s[MAXL];
    a_utf8(w, s, sizeof s);
    const char *b = strrchr(s, '/');
    const char *b2 = strrchr(s, '\\');
    if (!b || (b2 && b2 > b)) b = b2;
    snprintf(nombre, MAXL, "%s", b ? b + 1 : s);
    snprintf(ruta, 2 * MAXL, "%s/%s", carpeta(), nombre);
}

static void ruta_tabla(char *r) { snprintf(r, 2 * MAXL, "%s/asociaciones.txt", carpeta()); }

static void cargar(void)
{
    char r[2 * MAXL], l[3 * MAXL];
    ruta_tabla(r);
    nt = 0;
    FILE *f = fopen(r, "r");
    if (!f) return;
    while (nt < MAXE && fgets(l, sizeof l, f))
    {
        l[strcspn(l, "\n")] = 0;
        char *t1 = strchr(l, '\t'), *t2 = t1 ? strchr(t1 + 1, '\t') : NULL;
        if (!t2) continue;
        *t1 = *t2 = 0;
        snprintf(tabla[nt].tipo, 8, "%.7s", l);
        snprintf(tabla[nt].disp, MAXL, "%s", t1 + 1);
        snprintf(tabla[nt].perfil, MAXL, "%s", t2 + 1);
        nt++;
    }
    fclose(f);
}

static int guardar(void)
{
    char r[2 * MAXL];
    ruta_tabla(r);
    FILE *f = fopen(r, "w");
    if (!f) return 0;
    for (int i = 0; i < nt; i++) fprintf(f, "%s\t%s\t%s\n", tabla[i].tipo, tabla[i].disp, tabla[i].perfil);
    fclose(f);
    return 1;
}

/* Índice de la entrada de ese tipo y dispositivo (y perfil, si no es NULL), o -1. */
static int buscar(const char *tipo, const char *disp, const char *perfil)
{
    for (int i = 0; i < nt; i++)
        if (!strcmp(tabla[i].tipo, tipo) && !strcmp(tabla[i].disp, disp) && (!perfil || !strcmp(tabla[i].perfil, perfil)))
            return i;
    return -1;
}

static void borrar(int i) { if (i >= 0) tabla[i] = tabla[--nt]; }

static int poner(const char *tipo, const char *disp, const char *perfil)
{
    if (nt == MAXE) { errno = ENOSPC; return 0; }
    snprintf(tabla[nt].tipo, 8, "%s", tipo);
    snprintf(tabla[nt].disp, MAXL, "%s", disp);
    snprintf(tabla[nt].perfil, MAXL, "%s", perfil);
    nt++;
    return 1;
}

int GetColorDirectoryW(const uint16_t *maquina, uint16_t *buf, uint32_t *tam)
{
    const char *d = carpeta();
    uint32_t hace = (strlen(d) + 1) * 2;
    if (!buf || *tam < hace) { *tam = hace; errno = ERANGE; return 0; }
    for (size_t i = 0; i <= strlen(d); i++) buf[i] = (unsigned char)d[i];
    *tam = hace;
    return 1;
}

int InstallColorProfileW(const uint16_t *maquina, const uint16_t *perfil)
{
    char origen[MAXL], destino[2 * MAXL], nombre[MAXL], b[8192];
    a_utf8(perfil, origen, sizeof origen);
    ruta_instalada(perfil, destino, nombre);
    FILE *e = fopen(origen, "rb");
    if (!e) return 0;
    FILE *s = fopen(destino, "wb");
    if (!s) { fclose(e); return 0; }
    size_t n;
    while ((n = fread(b, 1, sizeof b, e)) > 0) fwrite(b, 1, n, s);
    fclose(e);
    return fclose(s) == 0;
}

int UninstallColorProfileW(const uint16_t *maquina, const uint16_t *perfil, int borrarArchivo)
{
    char ruta[2 * MAXL], nombre[MAXL];
    struct stat st;
    ruta_instalada(perfil, ruta, nombre);
    if (stat(ruta, &st) != 0) return 0;
    return !borrarArchivo || unlink(ruta) == 0;
}

int WcsSetUsePerUserProfiles(const uint16_t *dispositivo, uint32_t clase, int usar)
{
    char d[MAXL];
    a_utf8(dispositivo, d, sizeof d);
    cargar();
    borrar(buscar("U", d, NULL));
    if (usar && !poner("U", d, "")) return 0;
    return guardar();
}

int WcsAssociateColorProfileWithDevice(int ambito, const uint16_t *perfil, const uint16_t *dispositivo)
{
    char ruta[2 * MAXL], nombre[MAXL], d[MAXL], tipo[8];
    struct stat st;
    ruta_instalada(perfil, ruta, nombre);
    if (stat(ruta, &st) != 0) return 0;     /* sin instalar no se asocia */
    a_utf8(dispositivo, d, sizeof d);
    snprintf(tipo, 8, "A %d", ambito);
    cargar();
    if (buscar(tipo, d, nombre) < 0 && !poner(tipo, d, nombre)) return 0;
    return guardar();
}

int WcsDisassociateColorProfileFromDevice(int ambito, const uint16_t *perfil, const uint16_t *dispositivo)
{
    char ruta[2 * MAXL], nombre[MAXL], d[MAXL], tipo[8], pred[8];
    ruta_instalada(perfil, ruta, nombre);
    a_utf8(dispositivo, d, sizeof d);
    snprintf(tipo, 8, "A %d", ambito);
    snprintf(pred, 8, "P %d", ambito);
    cargar();
    int i = buscar(tipo, d, nombre);
    if (i < 0) { errno = ENOENT; return 0; }
    borrar(i);
    borrar(buscar(pred, d, nombre));
    return guardar();
}

int WcsSetDefaultColorProfile(int ambito, const uint16_t *dispositivo, int tipoPerfil, int subtipo,
                              uint32_t id, const uint16_t *perfil)
{
    char ruta[2 * MAXL], nombre[MAXL], d[MAXL], tipo[8], pred[8];
    ruta_instalada(perfil, ruta, nombre);
    a_utf8(dispositivo, d, sizeof d);
    snprintf(tipo, 8, "A %d", ambito);
    snprintf(pred, 8, "P %d", ambito);
    cargar();
    if (buscar(tipo, d, nombre) < 0) { errno = ENOENT; return 0; }    /* solo uno ya asociado */
    borrar(buscar(pred, d, NULL));
    if (!poner(pred, d, nombre)) return 0;
    return guardar();
}
