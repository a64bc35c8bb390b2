/*
 * Tests how DetectorHdr detects, turns off and restores the display colour mode, driven by the
 * environment variables that the replacement display configuration reads. Every test gets its own
 * empty record file at RutaRegistro, so nothing carries over from an earlier run. Dispose puts the
 * previous path back and clears all three variables, because both the static path and the
 * environment are process-wide. The assembly attribute in Entorno keeps these tests from running
 * in parallel.
 */
using System;
using System.IO;
using Xunit;

namespace VelmeRa.Tests
{
    // DetectorHdr sobre el reemplazo de DisplayConfig (stubs/user32/pantalla.c), cuyo modo de
    // color es VELMERA_MODO_COLOR.
    public class DetectorHdrTests : IDisposable
    {
        /// <summary>
        /// Keeps the static path from before the constructor replaces it, so Dispose can restore it
        /// and later tests stop using this instance's temporary file.
        /// </summary>
        private readonly string _rutaAntes = DetectorHdr.RutaRegistro;

        public DetectorHdrTests()
        {
            // xUnit builds a new instance for each test, so each test starts with a fresh folder
            // and no record; that is why RestaurarModoColor(null) returns null at the start.
            DetectorHdr.RutaRegistro = Path.Combine(Entorno.CarpetaTemporal(), "ModoColorApagado.txt");
        }

        public void Dispose()
        {
            DetectorHdr.RutaRegistro = _rutaAntes;
            // VELMERA_MODO_COLOR_FIJO is cleared even though only one test sets it, so a failed
            // assertion partway through cannot leave it set for the next test.
            foreach (string v in new[] { "VELMERA_MODO_COLOR", "VELMERA_MODO_COLOR_API", "VELMERA_MODO_COLOR_FIJO" })
                Environment.SetEnvironmentVariable(v, null);
        }

        /// <summary>
        /// A null api removes VELMERA_MODO_COLOR_API, so rows without an api run with that variable
        /// unset.
        /// </summary>
        private static void Pantalla(string modo, string api = null)
        {
            Environment.SetEnvironmentVariable("VELMERA_MODO_COLOR", modo);
            Environment.SetEnvironmentVariable("VELMERA_MODO_COLOR_API", api);
        }

        /// <summary>
        /// The "antigua" rows check that the same modes are read when VELMERA_MODO_COLOR_API is
        /// set; every row expects the detail to name the monitor at the origin.
        /// </summary>
        [Theory]
        [InlineData("sdr", null, "Sdr")]
        [InlineData("hdr", null, "Hdr")]
        [InlineData("acm", null, "Acm")]
        [InlineData("hdr", "antigua", "Hdr")]
        [InlineData("acm", "antigua", "Acm")]
        public void ModoPrincipalLeeElMonitorDelOrigen(string modo, string api, string esperado)
        {
            Pantalla(modo, api);
            string detalle;
            Assert.Equal(esperado, DetectorHdr.ModoPrincipal(out detalle).ToString());
            Assert.Contains("monitor en (0,0)", detalle);
        }

        /// <summary>
        /// With "hdr+acm", QueHayEncendido reports several modes on and the main mode reads Hdr;
        /// "acm" with "antigua" has a single mode, so varios is false.
        /// </summary>
        [Theory]
        [InlineData("hdr+acm", null, "Hdr", true)]
        [InlineData("acm", "antigua", "Acm", false)]
        public void ApagarYRestaurarDesdeElRegistro(string modo, string api, string inicial, bool variosEsperado)
        {
            Pantalla(modo, api);
            // With no record yet, there is nothing to restore.
            Assert.Null(DetectorHdr.RestaurarModoColor(null));

            bool varios;
            Assert.NotNull(DetectorHdr.QueHayEncendido(out varios));
            Assert.Equal(variosEsperado, varios);
            var apagado = new DetectorHdr.Apagado();
            string detalle;
            // Once the mode is turned off, the main mode reads Sdr and QueHayEncendido finds
            // nothing on.
            Assert.True(DetectorHdr.ApagarModoColor(apagado, out detalle));
            Assert.True(apagado.Alguno);
            Assert.Equal(ModoColor.Sdr, DetectorHdr.ModoPrincipal(out detalle));
            Assert.Null(DetectorHdr.QueHayEncendido(out varios));

            // Otra ejecución: solo queda el registro.
            string texto = DetectorHdr.RestaurarModoColor(null);
            // Passing null instead of apagado means restoring depends only on the record file. The
            // second call at the end returns null, which shows the record is used up after a
            // successful restore.
            Assert.StartsWith("Se volv", texto);
            Assert.Equal(inicial, DetectorHdr.ModoPrincipal(out detalle).ToString());
            Assert.Equal(variosEsperado, DetectorHdr.QueHayEncendido(out varios) != null && varios);
            Assert.Null(DetectorHdr.RestaurarModoColor(null));
        }

        [Fact]
        public void CuandoWindowsSeNiegaLoDiceYGuardaElRegistroParaReintentar()
        {
            Pantalla("hdr");
            Environment.SetEnvironmentVariable("VELMERA_MODO_COLOR_FIJO", "1");
            var apagado = new DetectorHdr.Apagado();
            string detalle;
            // With VELMERA_MODO_COLOR_FIJO set, turning off fails and Alguno stays false. No
            // record is left behind, so the following restore returns null.
            Assert.False(DetectorHdr.ApagarModoColor(apagado, out detalle));
            Assert.False(apagado.Alguno);
            Assert.Contains("respondió 5", detalle);
            Assert.Null(DetectorHdr.RestaurarModoColor(null));

            Environment.SetEnvironmentVariable("VELMERA_MODO_COLOR_FIJO", null);
            Assert.True(DetectorHdr.ApagarModoColor(apagado, out detalle));
            Environment.SetEnvironmentVariable("VELMERA_MODO_COLOR_FIJO", "1");
            // Turning off succeeded and wrote a record, but the restore is refused. apagado still
            // reports Alguno, so a later retry is still possible.
            Assert.StartsWith("NO se pudo volver a encender el HDR", DetectorHdr.RestaurarModoColor(apagado));
            Assert.True(apagado.Alguno);

            Environment.SetEnvironmentVariable("VELMERA_MODO_COLOR_FIJO", null);
            // The record survived the failed restore, so a call with no Apagado can still turn HDR
            // back on.
            Assert.StartsWith("Se volvió a encender el HDR", DetectorHdr.RestaurarModoColor(null));
            Assert.Equal(ModoColor.Hdr, DetectorHdr.ModoPrincipal(out detalle));
        }
    }
}
