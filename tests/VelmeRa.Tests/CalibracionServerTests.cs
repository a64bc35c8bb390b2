using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using VelmeRa.Stubs;
using Xunit;

namespace VelmeRa.Tests
{
    // El servidor de colores de verdad, por HTTPS en este proceso: el dueño es un Form con su
    // bucle de mensajes en un hilo STA, el certificado lo pone stubs/certificado, la rampa es la
    // de stubs/gdi32 (escrita en VELMERA_RAMPA_ARCHIVO) y netsh el de stubs/bin.
    public class CalibracionServerTests : IDisposable
    {
        private readonly string _rampa = Path.Combine(Entorno.CarpetaTemporal(), "rampa.txt");
        private readonly string _color = Entorno.CarpetaTemporal();
        private readonly List<string> _mensajes = new List<string>();
        private readonly Form _dueno;
        private readonly CalibracionServer _srv;
        private readonly HttpClient _http;
        private readonly string _base, _token;

        public CalibracionServerTests()
        {
            // These variables are set before the certificate and the server are prepared.
            // VELMERA_MODO_COLOR is cleared so no colour mode left by another test applies.
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_ARCHIVO", _rampa);
            Environment.SetEnvironmentVariable("VELMERA_DIR_COLOR", _color);
            Environment.SetEnvironmentVariable("VELMERA_MODO_COLOR", null);
            Environment.SetEnvironmentVariable("NETSH_REGLAS", Path.Combine(Entorno.CarpetaTemporal(), "reglas.txt"));
            CertificadoOpenssl.Preparar(typeof(CalibracionServer).Assembly);
            _dueno = HiloUI.Dueno;
            _srv = new CalibracionServer(_dueno);
            _srv.AlMensaje = m => { lock (_mensajes) _mensajes.Add(m); };
            Assert.True(_srv.Iniciar(), _srv.Motivo);
            // The token is everything after "?t=" in the LAN address, and Api sends it back on
            // each call.
            _token = _srv.UrlLan.Substring(_srv.UrlLan.IndexOf("?t=") + 3);
            _base = "https://127.0.0.1:" + _srv.Puerto;
            // The server's certificate is self-signed, so every certificate is accepted here.
            _http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true });
        }

        public void Dispose()
        {
            _srv.Detener();
            // Resetting the ramp after stopping the server keeps a ramp changed by one test out of
            // the next.
            GammaRampControl.Restablecer();
            Environment.SetEnvironmentVariable("VELMERA_RAMPA_ARCHIVO", null);
            Environment.SetEnvironmentVariable("VELMERA_DIR_COLOR", null);
        }

        private HttpResponseMessage Get(string ruta)
        {
            return _http.GetAsync(_base + ruta).Result;
        }

        private string Api(string ruta)
        {
            // Adds the token with "&" when the route already has a query string and with "?"
            // otherwise, and requires a 200 answer.
            HttpResponseMessage r = Get("/api/" + ruta + (ruta.Contains("?") ? "&" : "?") + "t=" + _token);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            return Texto(r);
        }

        private static string Texto(HttpResponseMessage r)
        {
            return r.Content.ReadAsStringAsync().Result;
        }

        // La rampa que tiene la pantalla: [canal][nivel] en 0..1.
        private double[][] Rampa()
        {
            // Each line of the ramp file is one level with three space-separated values from 0 to
            // 65535. They are turned into [canal][nivel], so 32768, for example, becomes about
            // 0.5.
            string[][] l = File.ReadAllLines(_rampa).Select(x => x.Split(' ')).ToArray();
            return Enumerable.Range(0, 3).Select(c => l.Select(x => int.Parse(x[c]) / 65535.0).ToArray()).ToArray();
        }

        private bool Avisado(string texto)
        {
            lock (_mensajes) return _mensajes.Any(m => m.Contains(texto));
        }

        private bool PatronVisible()
        {
            // Runs on the owner's UI thread, where the forms live.
            return (bool)_dueno.Invoke(new Func<bool>(() => Application.OpenForms.OfType<PatternWindow>().Any(p => p.Mostrado)));
        }

        [Fact]
        public void CalibracionCompletaDesdeElCelularGuardaElPerfil()
        {
            Assert.Contains("\"ok\":true", Api("begin"));
            Assert.Equal("{\"ok\":true,\"v\":128}", Api("show_pattern?v=128"));
            Assert.True(PatronVisible());
            // With the test ramp on, the green channel tops out at 0.80 of full scale.
            Assert.Contains("\"factor\":0.80", Api("prueba_rampa?on=1"));
            Assert.Equal(0.8, Rampa()[1][255], 3);
            Assert.Contains("\"factor\":1.00", Api("prueba_rampa?on=0"));

            // Un panel cuyos canales responden con gammas distintas, medido a través de la rampa.
            double[] gamma = { 2.0, 2.2, 2.5 };
            string respuesta = "";
            // At most 5 passes, stopping as soon as the server answers "seguir":false.
            for (int pasada = 0; pasada < 5 && !respuesta.Contains("\"seguir\":false"); pasada++)
            {
                double[][] rampa = Rampa();
                // Each channel is measured at 9 levels as 0.002 plus the ramp value raised to that
                // channel's gamma. Invariant culture keeps the decimal point a dot inside the
                // query string.
                string[] m = Enumerable.Range(0, 3).Select(c => string.Join(",", Enumerable.Range(0, 9)
                    .Select(L => (0.002 + Math.Pow(rampa[c][GammaRampControl.Nivel(L, 9)], gamma[c])).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)))).ToArray();
                respuesta = Api("build_lut?n=9&r=" + m[0] + "&g=" + m[1] + "&b=" + m[2]);
                Assert.Contains("\"ok\":true", respuesta);
            }
            Assert.Contains("\"seguir\":false", respuesta);

            string fin = Api("finish");
            Assert.Contains("\"perfil\":true", fin);
            // finish leaves exactly one profile and ends the session. reset then deletes the
            // profile and brings back the identity ramp, so level 128 reads 128/255.
            Assert.Single(Directory.GetFiles(_color, "VelmeRa*.icm"));
            Assert.False(GammaRampControl.SesionActiva);
            Assert.False(PatronVisible());
            Assert.Contains("\"ok\":true", Api("reset"));
            Assert.Empty(Directory.GetFiles(_color, "VelmeRa*.icm"));
            Assert.Equal(128 / 255.0, Rampa()[0][128], 4);
        }

        [Fact]
        public void SinElTokenLaApiYLaPaginaDan403PeroAppJsNo()
        {
            HttpResponseMessage api = Get("/api/ping?t=otro");
            Assert.Equal(HttpStatusCode.Forbidden, api.StatusCode);
            Assert.Equal("{\"ok\":false,\"error\":\"token\"}", Texto(api));
            HttpResponseMessage pagina = Get("/");
            Assert.Equal(HttpStatusCode.Forbidden, pagina.StatusCode);
            Assert.Contains("Enlace no válido", Texto(pagina));
            HttpResponseMessage js = Get("/app.js");
            Assert.Equal(HttpStatusCode.OK, js.StatusCode);
            Assert.StartsWith("application/javascript", js.Content.Headers.ContentType.ToString());
            Assert.Contains("<script>", Texto(Get("/?t=" + _token)));
        }

        [Fact]
        public void AbortVuelveALaRampaDeAntesDeBeginYFinishSinSesionNoGuardaNada()
        {
            // Red at i/510 reaches only 0.5 at level 255, giving a LUT that is in force before
            // begin.
            GammaRampControl.LutR = Enumerable.Range(0, 256).Select(i => i / 510.0).ToArray();
            Assert.True(GammaRampControl.AplicarLutActual());
            Assert.Contains("\"ok\":true", Api("begin"));
            // begin has replaced that LUT with an identity ramp. abort must bring back the 0.5 red
            // and leave green at 1.0.
            Assert.Equal(1.0, Rampa()[0][255], 4);
            Api("show_pattern?v=64");
            Api("prueba_rampa?on=1");
            Assert.Contains("\"ok\":true", Api("abort"));
            Assert.Equal(0.5, Rampa()[0][255], 3);
            Assert.Equal(1.0, Rampa()[1][255], 4);
            Assert.False(PatronVisible());
            // After abort there is no session, so finish and prueba_rampa both fail with
            // sin_sesion.
            Assert.Equal("{\"ok\":false,\"error\":\"sin_sesion\"}", Api("finish"));
            Assert.Equal("{\"ok\":false,\"error\":\"sin_sesion\"}", Api("prueba_rampa?on=1"));
        }

        [Fact]
        public void SinPeticionesDelCelularElVigilanteCancelaLaSesion()
        {
            // Blue is halved the same way, so a restored ramp shows 0.5 at level 255.
            GammaRampControl.LutB = Enumerable.Range(0, 256).Select(i => i / 510.0).ToArray();
            Assert.True(GammaRampControl.AplicarLutActual());
            Api("begin");
            Api("show_pattern?v=200");
            // 20 s sin peticiones y el vigilante, que mira cada 2 s.
            for (int i = 0; i < 40 && !Avisado("dejó de responder durante la calibración"); i++) Thread.Sleep(1000);
            Assert.True(Avisado("dejó de responder durante la calibración"));
            Assert.False(GammaRampControl.SesionActiva);
            Assert.Equal(0.5, Rampa()[2][255], 3);
            Assert.False(PatronVisible());
        }
    }
}
