using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace VelmeRa.Tests
{
    public class ActualizadorTests
    {
        // Sirve un archivo por HTTP en 127.0.0.1 y cuenta las peticiones.
        private sealed class Servidor : IDisposable
        {
            private readonly HttpListener _http = new HttpListener();
            public readonly string Url;
            /// <summary>
            /// Counts served requests, which the tests use to tell whether the updater got as far
            /// as downloading.
            /// </summary>
            public int Peticiones;

            public Servidor(byte[] contenido)
            {
                // Port 0 lets the system pick a free port. The listener is released at once so
                // HttpListener can take the same port.
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                Url = "http://127.0.0.1:" + puerto + "/VelmeRa.exe";
                _http.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
                _http.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // GetContext throws once Dispose closes the listener, and the catch
                            // then ends this loop.
                            var ctx = _http.GetContext();
                            Interlocked.Increment(ref Peticiones);
                            ctx.Response.OutputStream.Write(contenido, 0, contenido.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { _http.Close(); }
        }

        private static string Sha256(byte[] datos)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(datos)).Replace("-", "");
        }

        private static void Actualizar(string carpeta, string url, string home)
        {
            // url may carry the hash after a space, so the hash reaches the updater as a third
            // argument. A bare url leaves the hash missing.
            var psi = Entorno.ConStubs("mono", "\"" + Entorno.Exe("VelmeRaUpdater", "VelmeRaUpdater.exe") + "\" \"" + carpeta + "\" " + url);
            // The VelmeRa that the updater starts writes its own log under this HOME.
            psi.EnvironmentVariables["HOME"] = home;
            // La salida no se redirige: la VelmeRa que arranca la heredaría y no se cerraría.
            psi.RedirectStandardOutput = psi.RedirectStandardError = false;
            using (var p = Process.Start(psi))
            {
                // Closing standard input leaves nothing for the updater to read if it pauses on an
                // error.
                p.StandardInput.Close();
                Assert.True(p.WaitForExit(60000), "el actualizador no terminó");
            }
        }

        [Fact]
        public void ReemplazaVelmeRaRegistraYArrancaLaNueva()
        {
            string carpeta = Entorno.CarpetaTemporal(), home = Entorno.CarpetaTemporal();
            File.WriteAllText(Path.Combine(carpeta, "VelmeRa.exe"), "versión vieja");
            byte[] nueva = File.ReadAllBytes(Entorno.Exe("VelmeRa", "VelmeRa.exe"));
            string logNueva = Path.Combine(home, ".config", "Obvero", "VelmeRa", "VelmeRa_Log.txt");
            try
            {
                using (var srv = new Servidor(nueva))
                {
                    // The hash is passed in lower case while the updater computes upper-case hex,
                    // so this also covers the case-insensitive comparison.
                    Actualizar(carpeta, srv.Url + " " + Sha256(nueva).ToLowerInvariant(), home);
                    Assert.Equal(1, srv.Peticiones);
                }
                Assert.Equal(nueva, File.ReadAllBytes(Path.Combine(carpeta, "VelmeRa.exe")));
                string log = File.ReadAllText(Path.Combine(carpeta, "VelmeRa_Log.txt"));
                Assert.Contains("[+] Reemplazo exitoso.", log);
                Assert.Contains("ACTUALIZACIÓN FINALIZADA EXITOSAMENTE", log);
                // La nueva versión arrancó: su ventana principal escribe en su propio log.
                for (int i = 0; i < 60 && !File.Exists(logNueva); i++) Thread.Sleep(500);
                Assert.Contains("[INICIO] [OK]", File.ReadAllText(logNueva));
            }
            finally
            {
                // The VelmeRa started by the updater runs from carpeta, so matching its command
                // line ends it and nothing outlives the test.
                Process.Start("pkill", "-f \"" + carpeta + "\"").WaitForExit();
            }
        }

        [Fact]
        public void RechazaUnaCarpetaSinVelmeRa()
        {
            string carpeta = Entorno.CarpetaTemporal();
            using (var srv = new Servidor(new byte[] { 1, 2, 3 }))
            {
                Actualizar(carpeta, srv.Url + " " + Sha256(new byte[] { 1, 2, 3 }), Entorno.CarpetaTemporal());
                // No request is made at all because the folder check comes before the download.
                // The log is still written in the folder because its path is set first.
                Assert.Equal(0, srv.Peticiones);
            }
            Assert.False(File.Exists(Path.Combine(carpeta, "VelmeRa.exe")));
            Assert.Contains("No se encontró VelmeRa.exe", File.ReadAllText(Path.Combine(carpeta, "VelmeRa_Log.txt")));
        }

        [Fact]
        public void SinElSha256NoDescargaYSiNoCoincideNoReemplaza()
        {
            string carpeta = Entorno.CarpetaTemporal(), vieja = Path.Combine(carpeta, "VelmeRa.exe");
            File.WriteAllText(vieja, "versión vieja");
            using (var srv = new Servidor(new byte[] { 1, 2, 3 }))
            {
                // Without the hash, the updater stops before any request.
                Actualizar(carpeta, srv.Url, Entorno.CarpetaTemporal());
                Assert.Equal(0, srv.Peticiones);
                // The server sends {1,2,3} but the hash is of {1,2,4}. The result is one download,
                // a mismatch, and the old file left in place.
                Actualizar(carpeta, srv.Url + " " + Sha256(new byte[] { 1, 2, 4 }), Entorno.CarpetaTemporal());
                Assert.Equal(1, srv.Peticiones);
            }
            Assert.Equal("versión vieja", File.ReadAllText(vieja));
            string log = File.ReadAllText(Path.Combine(carpeta, "VelmeRa_Log.txt"));
            Assert.Contains("no coincide con el SHA-256 esperado", log);
            Assert.DoesNotContain("Reemplazo exitoso", log);
        }
    }
}
