/* Reemplazo de user32.dll para la pantalla: GetDC/ReleaseDC (el DC de la pantalla que usa
 * GammaRampControl con la rampa de libgdi32). */
#include <stddef.h>
#include <stdint.h>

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
