/*
 * Tests the AI diagnosis form, the disk health rules, log uploading and the thermal test. The
 * network tests talk to a Python replacement server from stubs, which saves each body it receives
 * as a file in a temporary folder. ServidorDiagnostico picks a free loopback port, starts the
 * script and waits for its first output line before exposing its Url. Recibido then reads back the
 * single saved file with a given prefix. Form work runs on the shared HiloUI thread, and private
 * members are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace VelmeRa.Tests
{
    public class DiagnosticoIATests
    {
        // El servidor de reemplazo de stubs/, en un puerto libre y con su carpeta de recibidos.
        private sealed class ServidorDiagnostico : IDisposable
        {
            /// <summary>
            /// Carpeta is a new folder for each server, so Recibido only ever sees files from this
            /// test.
            /// </summary>
            public readonly string Url, Carpeta = Entorno.CarpetaTemporal();
            private readonly Process proceso;

            public ServidorDiagnostico(string token)
            {
                // Binding port 0 makes the OS pick a free port; the listener is stopped only so
                // the script can bind that same port.
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                string script = Path.Combine(Entorno.Raiz, "stubs", "servidor-diagnostico", "servidor.py");
                // Paths are quoted in case they contain spaces; the token has to match the one the
                // caller gives to the code under test ("clave" in these tests).
                var psi = new ProcessStartInfo("python3", "\"" + script + "\" --puerto " + puerto + " --token " + token + " --carpeta \"" + Carpeta + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                proceso = Process.Start(psi);
                // Url is only set after this blocking read returns, so callers never get an
                // address before the server is listening.
                proceso.StandardOutput.ReadLine();      // escucha cuando escribe su primera línea
                Url = "http://127.0.0.1:" + puerto;
            }

            public JsonElement Recibido(string prefijo)
            {
                // Single throws if no file or more than one file matches the prefix, so each test
                // expects exactly one upload of each kind.
                return JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(Carpeta, prefijo + "*").Single())).RootElement;
            }

            public void Dispose()
            {
                // Kill throws if the process has already exited; that is ignored so Dispose still
                // releases the Process.
                try { proceso.Kill(); } catch { }
                proceso.Dispose();
            }
        }

        /// <summary>
        /// Reads a private instance field by name; if the name is wrong, GetField returns null and
        /// the call throws.
        /// </summary>
        private static T Campo<T>(object o, string nombre)
        {
            return (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void ElFormularioRecolectaEnviaConsultaYMuestraElDiagnostico()
        {
            // Evaluated with Windows state 0 and 3 uncorrected errors, so the body is expected to
            // report "Malo", the "HDD SATA" type and a "sin corregir" reason.
            var disco = new SaludDisco { Modelo = "WDC WD10EZEX", TipoConocido = true, Bus = "SATA", TamanoBytes = 1000204886016 };
            LectorSaludDiscos.Evaluar(disco, 0, 3);
            using (var srv = new ServidorDiagnostico("clave"))
            {
                var form = HiloUI.En(() =>
                {
                    // The thermal report lambda sets se_frena to true, which has to reach the
                    // "termico" section. The token matches the server's, and the single base URL
                    // is the server's.
                    var f = new FormDiagnosticoIA(null, () => "{\"se_frena\":true,\"caida_porcentaje\":25}",
                        () => new List<SaludDisco> { disco }, false, "5550001234", "clave", "1.2.3", (s, e, d) => { }, new[] { srv.Url });
                    f.Show();
                    return f;
                });
                // IniciarAsync is started on the UI thread, which owns the form's controls. The
                // test thread does the waiting, so the UI thread's message loop keeps running.
                var tarea = HiloUI.En(() => (Task)typeof(FormDiagnosticoIA).GetMethod("IniciarAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null));
                Assert.True(tarea.Wait(40000), "el diagnóstico no terminó");
                string texto = HiloUI.En(() => Campo<RichTextBox>(form, "rtbResultado").Text);
                HiloUI.En(() => { form.Close(); return 0; });

                // Lo que se envió: {"datos": ...} en snake_case, con lo medido, el disco y el térmico.
                var raiz = srv.Recibido("diagnostico-");
                // The body must have exactly one top-level property, "datos".
                Assert.Equal(new[] { "datos" }, raiz.EnumerateObject().Select(p => p.Name));
                var datos = raiz.GetProperty("datos");
                // CPU, RAM and process counts are measured on the real machine, so only ranges and
                // signs are checked.
                Assert.InRange(datos.GetProperty("cpu").GetProperty("uso").GetProperty("promedio").GetDouble(), 0, 100);
                Assert.True(datos.GetProperty("ram").GetProperty("total_gb").GetDouble() > 0);
                Assert.True(datos.GetProperty("procesos_totales").GetInt32() > 0);
                Assert.True(datos.GetProperty("procesos_ram").GetArrayLength() > 0);
                Assert.Equal(JsonValueKind.Array, datos.GetProperty("avisos_recoleccion").ValueKind);
                Assert.Equal("1.2.3", datos.GetProperty("version").GetString());
                var d = datos.GetProperty("discos_salud")[0];
                Assert.Equal("Malo", d.GetProperty("estado").GetString());
                Assert.Equal("HDD SATA", d.GetProperty("tipo").GetString());
                Assert.Contains("sin corregir", d.GetProperty("motivos")[0].GetString());
                Assert.True(datos.GetProperty("termico").GetProperty("se_frena").GetBoolean());

                // Lo que se muestra: las cinco secciones con el disco y el frenado.
                Assert.NotNull(texto);
                // The sections and the disk model only need to appear somewhere in the text; their
                // order is not checked.
                foreach (var s in new[] { "DIAGNÓSTICO", "QUÉ ESTÁ FALLANDO", "QUÉ HACER AHORA", "QUÉ COMPRAR O CAMBIAR", "CUIDADOS" })
                    Assert.Contains(s, texto);
                Assert.Contains("WDC WD10EZEX", texto);
                Assert.Contains("se frena", texto);
            }
        }

        /// <summary>
        /// Row 6 against row 4: the same 58 °C and unknown life give Precaución 60 on a non-SSD but
        /// Bueno 100 on an SSD. Row 7: 90 % life with 2 errors still gives Malo 20. A Windows state
        /// of 5 with no other data gives Desconocido and -1.
        /// </summary>
        [Theory]
        // vida, temperatura, horas, SSD, estado de Windows, errores sin corregir → estado, salud, motivo
        [InlineData(95, 40, 2000, true, 0, 0, "Bueno", 95, null)]
        [InlineData(25, 40, 2000, true, 0, 0, "Precaución", 25, "25 % de vida")]
        [InlineData(5, 40, 2000, true, 0, 0, "Malo", 5, "5 % de vida")]
        [InlineData(-1, 58, 2000, false, 0, 0, "Precaución", 60, "temperatura alta (58")]
        [InlineData(-1, 40, 41000, false, 0, 0, "Precaución", 60, "41000 horas")]
        [InlineData(-1, 58, 2000, true, 0, 0, "Bueno", 100, null)]
        [InlineData(90, 40, 2000, true, 0, 2, "Malo", 20, "2 errores")]
        [InlineData(-1, -1, -1, false, 1, -1, "Precaución", 60, "Windows advierte")]
        [InlineData(-1, -1, -1, false, 2, -1, "Malo", 20, "averiado")]
        [InlineData(-1, -1, -1, false, 5, -1, "Desconocido", -1, null)]
        public void ReglasDeSaludDeDiscos(int vida, int temp, long horas, bool ssd, int estadoWindows, long errores,
            string estado, int salud, string motivo)
        {
            var d = new SaludDisco { Vida = vida, TemperaturaC = temp, HorasEncendido = horas, EsSsd = ssd, TipoConocido = true };
            LectorSaludDiscos.Evaluar(d, estadoWindows, errores);
            Assert.Equal(estado, d.EstadoTexto);
            Assert.Equal(salud, d.SaludEstimada);
            if (motivo == null) Assert.Empty(d.Motivos);
            else Assert.Contains(d.Motivos, m => m.Contains(motivo));
            // Fuente names the reliability counter only when an error count was passed; -1 means
            // no count.
            Assert.Equal(errores >= 0 ? "WMI MSFT_PhysicalDisk + MSFT_StorageReliabilityCounter" : "WMI MSFT_PhysicalDisk", d.Fuente);
        }

        [Fact]
        public async Task ElLogSeSubeALaPrimeraBaseQueResponde()
        {
            // A unique marker lets the check find this test's entry in a log that may hold others.
            string marca = "prueba-subida-" + Guid.NewGuid().ToString("N");
            MainForm.RegistrarEnLog("PRUEBA", "OK", marca);
            using (var srv = new ServidorDiagnostico("clave"))
            {
                // La primera base no escucha: se pasa a la siguiente.
                Assert.Equal(srv.Url, await MainForm.SubirLogAsync("la prueba", new[] { "http://127.0.0.1:1", srv.Url }));
                var recibido = srv.Recibido("log-");
                Assert.Equal("la prueba", recibido.GetProperty("motivo").GetString());
                Assert.Contains(marca, recibido.GetProperty("log").GetString());
            }
        }

        [Fact]
        public async Task ElTestTermicoInformaElTrabajoAlPrincipioYAlFinal()
        {
            // The 3 passed in shows up as three per-second work samples in the report.
            var t = new TestTermico(3);
            await t.Ejecutar();
            var r = JsonDocument.Parse(t.Reporte).RootElement;
            Assert.Equal(Environment.ProcessorCount, r.GetProperty("nucleos").GetInt32());
            Assert.Equal(3, r.GetProperty("trabajo_por_segundo").GetArrayLength());
            Assert.True(r.GetProperty("trabajo_por_segundo_inicio").GetDouble() > 0);
            Assert.True(r.GetProperty("trabajo_por_segundo_final").GetDouble() > 0);
            // Whether the machine slows down depends on the hardware, so se_frena is only checked
            // to be a boolean.
            Assert.Contains(r.GetProperty("se_frena").ValueKind, new[] { JsonValueKind.True, JsonValueKind.False });
            Assert.Contains("no incluida", r.GetProperty("gpu").GetString());
        }
    }
}
