/* Reemplazo de gdi32.dll (CreateDC, DeleteDC, SetDeviceGammaRamp, GetDeviceGammaRamp) para
 * GammaRampControl: la rampa de gama de la pantalla vive aquí, en memoria del proceso.
 * Empieza en identidad (i*257). Variables de entorno (se leen en cada llamada):
 *   VELMERA_RAMPA_ARCHIVO  archivo donde se escribe la rampa tras cada set aceptado
 *                          (256 líneas "r g b").
 *   VELMERA_RAMPA_MAX      mayor distancia a la identidad que se acepta (0..1 de la escala);
 *                          más allá SetDeviceGammaRamp devuelve FALSE, como un driver estricto.
 * Un DC es cualquier valor distinto de cero (GetDC de libuser32 da uno). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

static uint16_t rampa[3][256];
static int iniciada;

static void Iniciar(void)
{
    if (iniciada) return;
    for (int c = 0; c < 3; c++)
        for (int i = 0; i < 256; i++) rampa[c][i] = (uint16_t)(i * 257);
    iniciada = 1;
}

void *CreateDC(const uint16_t *driver, const uint16_t *device, const uint16_t *output, void *init)
{
    (void)driver; (void)device; (void)output; (void)init;
    return (void *)(intptr_t)0x6dc;
}

int DeleteDC(void *dc)
{
    return dc != NULL;
}

int SetDeviceGammaRamp(void *dc, const uint16_t *r)
{
    if (dc == NULL || r == NULL) return 0;
    Iniciar();
    const char *max = getenv("VELMERA_RAMPA_MAX");
    if (max != NULL && *max != '\0')
    {
        double tope = atof(max) * 65535.0;
        for (int k = 0; k < 3 * 256; k++)
            if (abs((int)r[k] - (k % 256) * 257) > tope) return 0;
    }
    memcpy(rampa, r, sizeof rampa);
    const char *ruta = getenv("VELMERA_RAMPA_ARCHIVO");
    if (ruta != NULL && *ruta != '\0')
    {
        FILE *f = fopen(ruta, "w");
        if (f != NULL)
        {
            for (int i = 0; i < 256; i++) fprintf(f, "%u %u %u\n", rampa[0][i], rampa[1][i], rampa[2][i]);
            fclose(f);
        }
    }
    return 1;
}

int GetDeviceGammaRamp(void *dc, uint16_t *r)
{
    if (dc == NULL || r == NULL) return 0;
    Iniciar();
    memcpy(r, rampa, sizeof rampa);
    return 1;
}
