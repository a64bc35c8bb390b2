using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

namespace VelmeRa.Tests
{
    // El modelo de la calibración sobre un panel simulado: cada canal responde con su gama a la
    // rampa que hay en pantalla (la del reemplazo de gdi32, que la deja en VELMERA_RAMPA_ARCHIVO).
    public class ModeloCalibracionTests : IDisposable
    {
        private const int N = 9;
        private static readonly double[] Gamas = { 2.0, 2.2, 2.5 };
        private readonly string _archivo = Path.Combine(Entorno.CarpetaTemporal(), "rampa.txt");
        private readonly ITestOutputHelper _salida;

        public ModeloCalibracionTests(ITestOutputHelper salida)
        {
            _salida = salida;
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_ARCHIVO", _archivo);
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_MAX", null);
        }

        public void Dispose()
        {
            GammaRampControl.Restablecer();
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_ARCHIVO", null);
        }

        // Luz de cada canal para la rampa en 0..1: el reflejo (0.002) más una gama con el negro
        // algo levantado, que no es una potencia pura.
        private static double Luz(double v, int c, double[] gamas, double[] blancos)
        {
            return 0.002 + blancos[c] * Math.Pow((v + 0.05) / 1.05, gamas[c]);
        }

        // Lo que mide el celular en los N grises con la LUT dada.
        private static double[][] Medir(Func<int, int, double> lut, double[] gamas, double[] blancos)
        {
            return Enumerable.Range(0, 3).Select(c => Enumerable.Range(0, N)
                .Select(L => Luz(lut(c, GammaRampControl.Nivel(L, N)), c, gamas, blancos)).ToArray()).ToArray();
        }

        // La rampa que está de verdad en la pantalla.
        private double[][] Pantalla()
        {
            string[] l = File.ReadAllLines(_archivo);
            return Enumerable.Range(0, 3).Select(c => l.Select(x => int.Parse(x.Split(' ')[c]) / 65535.0).ToArray()).ToArray();
        }

        private static ModeloCalibracion.Pasada Pasada(double[] gamas, double[] blancos, bool hoja)
        {
            return new ModeloCalibracion.Pasada
            {
                Lut = ModeloCalibracion.Identidad3(), Objetivo = ModeloCalibracion.Identidad3(), Atenuacion = 1,
                M = Medir((c, i) => i / 255.0, gamas, blancos), Hoja = hoja
            };
        }

        [Fact]
        public void CalibracionDeUnPanelConTresGamasConvergeEnLasPasadasDelCelular()
        {
            double[] blancos = { 1, 1, 1 };
            Assert.True(GammaRampControl.IniciarSesion());
            var res = new List<GammaRampControl.Resultado>();
            for (int p = 0; p < 5; p++)
            {
                double[][] lut = Pantalla();
                double[][] m = Medir((c, i) => lut[c][i], Gamas, blancos);
                res.Add(GammaRampControl.ConstruirDesdeBarrido(N, m[0], m[1], m[2], false));
                _salida.WriteLine("pasada " + res[p].Pasada + ": " + res[p].Estado + ", dev " + res[p].Dev + " — " + res[p].Detalle);
                if (!res[p].Seguir) break;
            }
            var fin = res.Last();
            _salida.WriteLine(fin.Mensaje);
            Assert.False(fin.Seguir);
            Assert.Equal("aplicada", fin.Estado);
            Assert.True(res[0].Dev > 0.1 && res[fin.Final - 1].Dev < 0.01, "desviaciones " + string.Join(", ", res.Select(r => r.Dev)));

            // Con la rampa final, los tres canales dan la misma luz en todos los niveles.
            double[][] pant = Pantalla();
            double peor = 0;
            for (int i = 0; i < 256; i++)
            {
                double[] y = Enumerable.Range(0, 3).Select(c => Luz(pant[c][i], c, Gamas, blancos)).ToArray();
                peor = Math.Max(peor, y.Max() - y.Min());
            }
            _salida.WriteLine("peor diferencia entre canales: " + peor);
            Assert.True(peor < 0.005, "diferencia " + peor);
        }

        [Fact]
        public void UnaPasadaNeutraParaEnSeguidaYLaHojaCorrigeTambienElBlanco()
        {
            // Grises neutros pero el rojo más brillante que el azul: sin hoja vale tal cual.
            double[] g = { 2.2, 2.2, 2.2 }, blancos = { 1.0, 0.9, 0.8 };
            var ev = ModeloCalibracion.Evaluar(new List<ModeloCalibracion.Pasada> { Pasada(g, blancos, false) }, N);
            Assert.False(ev.Seguir);
            Assert.Equal(0, ev.Final);
            Assert.True(ev.Dev < 0.001);

            // Con hoja, el blanco cuenta: el rojo y el verde bajan hasta dar la luz del azul.
            ev = ModeloCalibracion.Evaluar(new List<ModeloCalibracion.Pasada> { Pasada(g, blancos, true) }, N);
            Assert.True(ev.Seguir);
            Assert.True(ev.Dev > 0.1);
            for (int c = 0; c < 3; c++)
                Assert.Equal(Luz(1, 2, g, blancos), Luz(ev.Lut[c][255], c, g, blancos) - Luz(0, c, g, blancos) + Luz(0, 2, g, blancos), 3);
        }

        [Fact]
        public void CuandoDejaDeMejorarSeQuedaLaMejorPasadaAunqueNoSeaLaUltima()
        {
            // El azul se aparta de la gama de los otros en 0.5, 0.1, 0.15 y 0.13: la 2.ª es la mejor.
            var pasadas = new[] { 2.7, 2.3, 2.35, 2.33 }
                .Select(b => Pasada(new[] { 2.2, 2.2, b }, new double[] { 1, 1, 1 }, false)).ToList();
            Assert.Equal(1, ModeloCalibracion.ElegirFinal(pasadas));
            var ev = ModeloCalibracion.Evaluar(pasadas, N);
            Assert.False(ev.Seguir);
            Assert.Equal(1, ev.Final);
            Assert.Contains("pasada 2", ev.Mensaje);
        }

        [Fact]
        public void UnaPrimeraPasadaRechazadaNoQuedaComoPasada()
        {
            Assert.True(GammaRampControl.IniciarSesion());
            double[][] m = Medir((c, i) => i / 255.0, Gamas, new double[] { 1, 1, 1 });
            double[] malo = (double[])m[1].Clone();
            malo[5] = malo[3];    // la medición baja al subir: se movió el celular
            var r = GammaRampControl.ConstruirDesdeBarrido(N, m[0], malo, m[2], false);
            Assert.Equal("datos_invalidos", r.Estado);
            Assert.Contains("verde", r.Motivo);
            Assert.Equal(0, r.Pasada);

            r = GammaRampControl.ConstruirDesdeBarrido(N, m[0], m[1], m[2], false);
            Assert.Equal(1, r.Pasada);
            Assert.True(r.Nativo && r.Seguir);
        }
    }
}
