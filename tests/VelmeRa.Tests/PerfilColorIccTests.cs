/*
 * Installs and removes the calibration ICC profile through PerfilColorIcc, with the color folder
 * redirected by VELMERA_DIR_COLOR. It then checks the .icm files left there, the lines of
 * asociaciones.txt and the bytes of the written profile. Curva builds per-channel tables, and U32
 * and U16 read big-endian integers to walk the profile by offset.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VelmeRa.Tests
{
    // Perfil ICC de la calibración sobre el reemplazo de mscms, con la carpeta de color en una
    // carpeta temporal propia de cada prueba.
    public class PerfilColorIccTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string _carpeta = Entorno.CarpetaTemporal();

        public PerfilColorIccTests()
        {
            // Must be set before any PerfilColorIcc call so that installs land in this folder.
            Environment.SetEnvironmentVariable("VELMERA_DIR_COLOR", _carpeta);
        }

        private string[] Perfiles() => Directory.GetFiles(_carpeta, "VelmeRa*.icm");

        private string[] Asociaciones() => File.ReadAllLines(Path.Combine(_carpeta, "asociaciones.txt"));

        /// <summary>
        /// Gives 256 samples of (i/255)^gamma, so Curva(1) is the identity ramp; for example
        /// Curva(2)[51] = 0.2² = 0.04.
        /// </summary>
        private static double[] Curva(double gamma) =>
            Enumerable.Range(0, 256).Select(i => Math.Pow(i / 255.0, gamma)).ToArray();

        /// <summary>
        /// Reads big-endian, as ICC stores integers: bytes 00 00 01 00 give 256.
        /// </summary>
        private static uint U32(byte[] d, int p) => (uint)(d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3]);

        private static int U16(byte[] d, int p) => d[p] << 8 | d[p + 1];

        [Fact]
        public void InstalarYQuitar_DejaLaCarpetaSinPerfiles()
        {
            string detalle, error;
            Assert.True(PerfilColorIcc.Instalar(Curva(1), Curva(1), Curva(1), out detalle), detalle);
            Assert.Single(Perfiles());

            Assert.Equal(1, PerfilColorIcc.Quitar(out error));
            Assert.Equal("", error);
            Assert.Empty(Perfiles());
            Assert.DoesNotContain(Asociaciones(), l => l.Contains("VelmeRa"));
        }

        [Fact]
        public void SegundoInstalar_ReemplazaAlPrimeroComoPredeterminado()
        {
            string detalle, error;
            Assert.True(PerfilColorIcc.Instalar(Curva(1), Curva(1), Curva(1), out detalle), detalle);
            string primero = Path.GetFileName(Perfiles().Single());
            Assert.True(PerfilColorIcc.Instalar(Curva(0.9), Curva(1), Curva(1.1), out detalle), detalle);

            string segundo = Path.GetFileName(Perfiles().Single());
            Assert.NotEqual(primero, segundo);
            Assert.Contains(segundo, detalle);
            string[] lineas = Asociaciones();
            Assert.DoesNotContain(lineas, l => l.Contains(primero));
            // Exactly one A 1 line and one P 1 line must end with the new file name.
            Assert.Single(lineas, l => l.StartsWith("A 1\t") && l.EndsWith("\t" + segundo));
            Assert.Single(lineas, l => l.StartsWith("P 1\t") && l.EndsWith("\t" + segundo));
            Assert.Contains(lineas, l => l.StartsWith("U\t"));
            Assert.Equal(1, PerfilColorIcc.Quitar(out error));
        }

        [Fact]
        public void PerfilEscrito_EsIccYSuVcgtEsLaLut()
        {
            double[][] lut = { Curva(0.8), Curva(1.0 / 2.2), Curva(1.3) };
            // An off-curve entry checks that values are stored as given: round(0.123456 × 65535) =
            // 8091 is expected at vcgt+18+2×7.
            lut[0][7] = 0.123456;
            string detalle, error;
            Assert.True(PerfilColorIcc.Instalar(lut[0], lut[1], lut[2], out detalle), detalle);
            byte[] d = File.ReadAllBytes(Perfiles().Single());

            // Bytes 0–3 hold the total size, and the words at 12, 16, 20 and 36 must read mntr,
            // RGB, XYZ and acsp.
            Assert.Equal((uint)d.Length, U32(d, 0));
            Assert.Equal("mntr RGB XYZ acsp", string.Join(" ", new[] { 12, 16, 20, 36 }.Select(p => System.Text.Encoding.ASCII.GetString(d, p, 4).Trim())));
            int vcgt = -1;
            for (int i = 0; i < U32(d, 128); i++)
            {
                int p = 132 + 12 * i;
                uint desp = U32(d, p + 4), tam = U32(d, p + 8);
                // Each tag's data must start after the tag table on a 4-byte boundary and end
                // inside the file; with 5 tags the table ends at 132+60=192.
                Assert.True(desp >= 132 + 12 * U32(d, 128) && desp % 4 == 0 && desp + tam <= d.Length);
                if (System.Text.Encoding.ASCII.GetString(d, p, 4) == "vcgt") vcgt = (int)desp;
            }
            Assert.True(vcgt > 0, "falta la etiqueta vcgt");
            Assert.Equal("vcgt", System.Text.Encoding.ASCII.GetString(d, vcgt, 4));
            // Reads a zero at +8, then 3, 256 and 2, matching the three channels of 256 two-byte
            // entries read from +18.
            Assert.Equal(new[] { 0, 3, 256, 2 }, new[] { (int)U32(d, vcgt + 8), U16(d, vcgt + 12), U16(d, vcgt + 14), U16(d, vcgt + 16) });
            for (int c = 0; c < 3; c++)
                for (int i = 0; i < 256; i++)
                    Assert.Equal((int)Math.Round(lut[c][i] * 65535), U16(d, vcgt + 18 + 2 * (256 * c + i)));
            PerfilColorIcc.Quitar(out error);
        }
    }
}
