/* Reemplazo de avicap32.dll (capCreateCaptureWindowA) para FormProbadorCamara: crea la ventana de
 * captura como ventana X hija de la dada y atiende los mensajes WM_CAP_* que le llegan por
 * SendMessage de user32 (stubs/user32/mensajes.c llama a capMensajeVentana). Tiene tantas cámaras
 * como diga VELMERA_CAMARAS (1 si no está; 0 = ninguna); la vista previa dibuja una carta de
 * ajuste que se desplaza, a la cadencia de WM_CAP_SET_PREVIEWRATE. */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WS_VISIBLE 0x10000000
#define WM_CAP_DRIVER_CONNECT (0x400 + 10)
#define WM_CAP_DRIVER_DISCONNECT (0x400 + 11)
#define WM_CAP_SET_PREVIEW (0x400 + 50)
#define WM_CAP_SET_PREVIEWRATE (0x400 + 52)
#define WM_CAP_SET_SCALE (0x400 + 53)
#define MAX_VENTANAS 16

typedef struct
{
    Window win;
    int ancho, alto, conectada, intervalo;
    volatile int vista;
    pthread_t hilo;
} Captura;

static Display *dpy;
static Captura caps[MAX_VENTANAS];
static pthread_mutex_t mtx = PTHREAD_MUTEX_INITIALIZER;

void *capCreateCaptureWindowA(const char *nombre, int estilo, int x, int y, int ancho, int alto, void *padre, int id)
{
    Captura *c = NULL;
    (void)id;
    pthread_mutex_lock(&mtx);
    if (!dpy)
    {
        XInitThreads();
        dpy = XOpenDisplay(NULL);
    }
    for (int i = 0; i < MAX_VENTANAS && dpy; i++)
        if (!caps[i].win) { c = &caps[i]; break; }
    if (c)
    {
        c->ancho = ancho > 0 ? ancho : 1;
        c->alto = alto > 0 ? alto : 1;
        c->intervalo = 66;
        c->win = XCreateSimpleWindow(dpy, (Window)padre, x, y, c->ancho, c->alto, 0, 0, 0);
        if (nombre) XStoreName(dpy, c->win, nombre);
        if (estilo & WS_VISIBLE) XMapWindow(dpy, c->win);
        XFlush(dpy);
    }
    pthread_mutex_unlock(&mtx);
    return c ? (void *)c->win : NULL;
}

/* Carta de ajuste: siete barras de color que avanzan n*4 px y un recuadro blanco que rebota. */
static void DibujarCuadro(Captura *c, GC gc, Pixmap pm, long n)
{
    static const unsigned long colores[7] = {0xC0C0C0, 0xC0C000, 0x00C0C0, 0x00C000, 0xC000C0, 0xC00000, 0x0000C0};
    int w = c->ancho, h = c->alto, bw = w / 7 + 1, desp = (int)(n * 4 % w);
    char texto[64];
    for (int i = 0; i < 7; i++)
    {
        int x = (i * w / 7 + desp) % w;
        XSetForeground(dpy, gc, colores[i]);
        XFillRectangle(dpy, pm, gc, x, 0, bw, h);
        XFillRectangle(dpy, pm, gc, x - w, 0, bw, h);
    }
    int lado = h / 5, recorrido = h - lado, y = (int)(n * 3 % (2 * recorrido + 1));
    XSetForeground(dpy, gc, 0xFFFFFF);
    XFillRectangle(dpy, pm, gc, w / 2 - lado / 2, y > recorrido ? 2 * recorrido - y : y, lado, lado);
    XSetForeground(dpy, gc, 0);
    XFillRectangle(dpy, pm, gc, 0, h - 24, w, 24);
    snprintf(texto, sizeof texto, "VelmeRa camara de prueba  cuadro %ld", n);
    XSetForeground(dpy, gc, 0xFFFFFF);
    XDrawString(dpy, pm, gc, 8, h - 8, texto, (int)strlen(texto));
    XCopyArea(dpy, pm, c->win, gc, 0, 0, w, h, 0, 0);
}

static void *VistaPrevia(void *arg)
{
    Captura *c = arg;
    pthread_mutex_lock(&mtx);
    GC gc = XCreateGC(dpy, c->win, 0, NULL);
    Pixmap pm = XCreatePixmap(dpy, c->win, c->ancho, c->alto, DefaultDepth(dpy, DefaultScreen(dpy)));
    pthread_mutex_unlock(&mtx);
    for (long n = 0; c->vista; n++)
    {
        pthread_mutex_lock(&mtx);
        DibujarCuadro(c, gc, pm, n);
        XFlush(dpy);
        pthread_mutex_unlock(&mtx);
        usleep((c->intervalo > 0 ? c->intervalo : 1) * 1000);
    }
    pthread_mutex_lock(&mtx);
    XFreePixmap(dpy, pm);
    XFreeGC(dpy, gc);
    XFlush(dpy);
    pthread_mutex_unlock(&mtx);
    return NULL;
}

static void PararVista(Captura *c)
{
    if (!c->vista) return;
    c->vista = 0;
    pthread_join(c->hilo, NULL);
}

/* Lo que hace la ventana de captura con cada mensaje; 0 si la ventana no es de captura. */
long capMensajeVentana(void *hwnd, unsigned int msg, long wParam, long lParam)
{
    Captura *c = NULL;
    const char *env = getenv("VELMERA_CAMARAS");
    (void)lParam;
    for (int i = 0; i < MAX_VENTANAS; i++)
        if (caps[i].win && caps[i].win == (Window)hwnd) c = &caps[i];
    if (!c) return 0;
    switch (msg)
    {
    case WM_CAP_DRIVER_CONNECT:
        c->conectada = wParam >= 0 && wParam < (env && *env ? atoi(env) : 1);
        return c->conectada;
    case WM_CAP_DRIVER_DISCONNECT:
        PararVista(c);
        c->conectada = 0;
        c->win = 0; /* la ventana X se va con su padre; el hueco queda para la próxima */
        return 1;
    case WM_CAP_SET_PREVIEWRATE:
        c->intervalo = (int)wParam;
        return 1;
    case WM_CAP_SET_SCALE:
        return c->conectada;
    case WM_CAP_SET_PREVIEW:
        if (!c->conectada) return 0;
        if (wParam && !c->vista)
        {
            c->vista = 1;
            if (pthread_create(&c->hilo, NULL, VistaPrevia, c) != 0) c->vista = 0;
        }
        else if (!wParam)
            PararVista(c);
        return 1;
    }
    return 0;
}
