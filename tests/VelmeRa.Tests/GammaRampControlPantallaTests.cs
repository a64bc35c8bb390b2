using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VelmeRa.Tests
{
    // La sesión de calibración sobre el reemplazo de la rampa (stubs/gdi32), que escribe la
    // rampa aceptada en VELMERA_RAMPA_ARCHIVO.
    public class GammaRampControlPantallaTests : IDisposable
    {
        private readonly string _archivo = Path.Combine(Entorno.CarpetaTemporal(), "rampa.txt");

        public GammaRampControlPantallaTests()
        {
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_ARCHIVO", _archivo);
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_MAX", null);
        }

        public void Dispose()
        {
            GammaRampControl.Restablecer();
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_ARCHIVO", null);
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_MAX", null);
        }

        // El valor en 16 bits de la rampa escrita, canal c, nivel i.
        private int Rampa(int i, int c)
        {
            return int.Parse(File.ReadAllLines(_archivo)[i].Split(' ')[c]);
        }

        [Fact]
        public void SesionPruebaElEfectoYAlAbortarVuelveALaRampaDeAntes()
        {
            // Una rampa previa del escritorio: el rojo a media potencia.
            GammaRampControl.LutR = Enumerable.Range(0, 256).Select(i => i / 510.0).ToArray();
            Assert.True(GammaRampControl.AplicarLutActual());
            Assert.Equal(32768, Rampa(255, 0));

            Assert.True(GammaRampControl.IniciarSesion());
            Assert.Equal(65535, Rampa(255, 0));
            Assert.Equal(128 * 257, Rampa(128, 2));

            Assert.Equal(0.8, GammaRampControl.PruebaEfecto(true));
            Assert.Equal(52428, Rampa(255, 1));
            Assert.Equal(1.0, GammaRampControl.PruebaEfecto(false));
            Assert.Equal(65535, Rampa(255, 1));

            Assert.True(GammaRampControl.AbortarSesion());
            Assert.False(GammaRampControl.SesionActiva);
            Assert.Equal(32768, Rampa(255, 0));
            Assert.Equal(65535, Rampa(255, 1));
        }

        [Fact]
        public void ConUnDriverEstrictoLaPruebaDeEfectoBajaAl90ONoAceptaNada()
        {
            Assert.True(GammaRampControl.IniciarSesion());
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_MAX", "0.15");
            Assert.Equal(0.9, GammaRampControl.PruebaEfecto(true));
            Assert.Equal(58982, Rampa(255, 0));
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_MAX", "0.05");
            Assert.Equal(0.0, GammaRampControl.PruebaEfecto(true));
            Assert.Equal(65535, Rampa(255, 0));
        }

        [Fact]
        public void ConUnDriverEstrictoElBarridoDejaLaCorreccionAtenuadaHastaDondeAcepta()
        {
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_MAX", "0.02");
            Assert.True(GammaRampControl.IniciarSesion());
            // Un panel con el azul más oscuro en los grises (gama 2.6 frente a 2.2), medido en
            // 17 grises a través de la rampa que hay en pantalla.
            double[] gamas = { 2.2, 2.2, 2.6 };
            double[][] m = Enumerable.Range(0, 3).Select(c => Enumerable.Range(0, 17)
                .Select(L => 0.002 + Math.Pow(Rampa(GammaRampControl.Nivel(L, 17), c) / 65535.0, gamas[c])).ToArray()).ToArray();

            GammaRampControl.Resultado r = GammaRampControl.ConstruirDesdeBarrido(17, m[0], m[1], m[2], false);
            Assert.True(r.Seguir);
            Assert.Equal("atenuada", r.Estado);
            Assert.InRange(r.Atenuacion, 0.2, 0.8);
            Assert.StartsWith("Windows solo aceptó la corrección recortada a ±5.", r.Motivo);
            // En pantalla está la corrección recortada: el azul sube casi hasta el tope aceptado.
            int peor = Enumerable.Range(0, 256).Max(i => Math.Abs(Rampa(i, 2) - i * 257));
            Assert.InRange(peor, 0.018 * 65535, 0.02 * 65535);
            Assert.True(Rampa(128, 2) > 128 * 257);
        }
    }
}
