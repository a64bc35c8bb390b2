/* Reemplazo de Teclado.dll (gancho de teclado de FormProbadorTeclado). IniciarPruebaTeclado(cb)
 * arranca un hilo que consulta el estado del teclado de la pantalla X (XQueryKeymap) cada 2 ms
 * (una pulsación de xdotool key dura unos 6 ms) y llama a cb(vk, pulsada) con el código de tecla
 * virtual de Windows de cada tecla que se pulsa o se suelta; DetenerPruebaTeclado() para el hilo. */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <string.h>
#include <unistd.h>

typedef void (*Callback)(int vkCode, int isDown);

static Callback callback;
static pthread_t hilo;
static volatile int activo;

/* Teclas de función, de edición, modificadores y teclado numérico (keysym -> VK). */
static const unsigned int tabla[][2] = {
    {XK_Escape, 0x1B}, {XK_BackSpace, 0x08}, {XK_Tab, 0x09}, {XK_ISO_Left_Tab, 0x09}, {XK_Return, 0x0D},
    {XK_space, 0x20}, {XK_Caps_Lock, 0x14}, {XK_Print, 0x2C}, {XK_Scroll_Lock, 0x91}, {XK_Pause, 0x13},
    {XK_Insert, 0x2D}, {XK_Delete, 0x2E}, {XK_Home, 0x24}, {XK_End, 0x23}, {XK_Prior, 0x21}, {XK_Next, 0x22},
    {XK_Left, 0x25}, {XK_Up, 0x26}, {XK_Right, 0x27}, {XK_Down, 0x28},
    {XK_Shift_L, 0xA0}, {XK_Shift_R, 0xA1}, {XK_Control_L, 0xA2}, {XK_Control_R, 0xA3},
    {XK_Alt_L, 0xA4}, {XK_Alt_R, 0xA5}, {XK_ISO_Level3_Shift, 0xA5}, {XK_Meta_L, 0xA4}, {XK_Meta_R, 0xA5},
    {XK_Super_L, 0x5B}, {XK_Super_R, 0x5C}, {XK_Menu, 0x5D},
    {XK_Num_Lock, 0x90}, {XK_KP_Divide, 0x6F}, {XK_KP_Multiply, 0x6A}, {XK_KP_Subtract, 0x6D},
    {XK_KP_Add, 0x6B}, {XK_KP_Enter, 0x0D}, {XK_KP_Decimal, 0x6E}, {XK_KP_Separator, 0x6E},
    /* signos: los VK_OEM que da Windows con la distribución US y con la española */
    {XK_grave, 0xC0}, {XK_minus, 0xBD}, {XK_equal, 0xBB}, {XK_bracketleft, 0xDB}, {XK_bracketright, 0xDD},
    {XK_backslash, 0xDC}, {XK_semicolon, 0xBA}, {XK_apostrophe, 0xDE}, {XK_comma, 0xBC}, {XK_period, 0xBE},
    {XK_slash, 0xBF}, {XK_ntilde, 0xC0}, {XK_masculine, 0xDC}, {XK_exclamdown, 0xDD}, {XK_dead_grave, 0xBA},
    {XK_plus, 0xBB}, {XK_ccedilla, 0xBF}, {XK_dead_acute, 0xDE}, {XK_less, 0xE2},
};

static int CodigoVirtual(Display *dpy, int kc)
{
    KeySym ks = XkbKeycodeToKeysym(dpy, kc, 0, 0);
    KeySym ks1 = XkbKeycodeToKeysym(dpy, kc, 0, 1);
    /* el teclado numérico cuenta como con Bloq Num activo: la cifra está en el segundo nivel */
    if ((ks1 >= XK_KP_0 && ks1 <= XK_KP_9) || ks1 == XK_KP_Decimal) ks = ks1;
    if (ks >= XK_KP_0 && ks <= XK_KP_9) return 0x60 + (int)(ks - XK_KP_0);
    if (ks >= XK_a && ks <= XK_z) return 'A' + (int)(ks - XK_a);
    if (ks >= XK_0 && ks <= XK_9) return '0' + (int)(ks - XK_0);
    if (ks >= XK_F1 && ks <= XK_F24) return 0x70 + (int)(ks - XK_F1);
    /* en la distribución española (la que tiene ñ) el apóstrofo va a la derecha del 0: VK_OEM_4 */
    if (ks == XK_apostrophe && XKeysymToKeycode(dpy, XK_ntilde)) return 0xDB;
    for (unsigned i = 0; i < sizeof tabla / sizeof tabla[0]; i++)
        if (tabla[i][0] == ks) return (int)tabla[i][1];
    return 0;
}

static void *Sondear(void *arg)
{
    char antes[32], ahora[32];
    Display *dpy = XOpenDisplay(NULL);
    (void)arg;
    if (!dpy) return NULL;
    memset(antes, 0, sizeof antes);
    while (activo)
    {
        XQueryKeymap(dpy, ahora);
        for (int kc = 8; kc < 256; kc++)
        {
            int bit = 1 << (kc & 7), a = antes[kc >> 3] & bit, b = ahora[kc >> 3] & bit;
            if (a == b) continue;
            int vk = CodigoVirtual(dpy, kc);
            if (vk && activo) callback(vk, b != 0);
        }
        memcpy(antes, ahora, sizeof antes);
        usleep(2000);
    }
    XCloseDisplay(dpy);
    return NULL;
}

void IniciarPruebaTeclado(Callback cb)
{
    if (activo) return;
    callback = cb;
    activo = 1;
    if (pthread_create(&hilo, NULL, Sondear, NULL) != 0) activo = 0;
}

void DetenerPruebaTeclado(void)
{
    if (!activo) return;
    activo = 0;
    pthread_join(hilo, NULL);
}
