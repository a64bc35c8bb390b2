/* Reemplazo de SendMessage de user32.dll: entrega el mensaje a la ventana de captura de
 * stubs/avicap32 (capMensajeVentana), la única clase de ventana que recibe mensajes aquí. */
#include <dlfcn.h>

typedef long (*ManejadorMensajes)(void *, unsigned int, long, long);

int SendMessage(void *hWnd, unsigned int msg, int wParam, int lParam)
{
    static ManejadorMensajes captura;
    if (!captura)
    {
        void *lib = dlopen("libavicap32.so", RTLD_LAZY);
        if (lib) captura = (ManejadorMensajes)dlsym(lib, "capMensajeVentana");
    }
    return captura ? (int)captura(hWnd, msg, wParam, lParam) : 0;
}
