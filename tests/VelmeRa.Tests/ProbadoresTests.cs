/*
 * Drives application forms on a UI thread and checks what they do. ProbadorEnHilo hands a creation
 * delegate to HiloUI.En, waits for the Shown event, runs later work through Form.Invoke and reads
 * private fields by reflection. The keyboard tests send real key events with xdotool and also call
 * the private button-id lookup directly. The camera test compares two screen captures of the
 * preview. The audio tests read the playback position through the form's private mciSendString.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VelmeRa.Tests
{
    // Un formulario mostrado en el hilo de ventanas de las pruebas, y sus campos privados.
    internal sealed class ProbadorEnHilo : IDisposable
    {
        /// <summary>
        /// Static is included so that the same flags also find static members such as
        /// mciSendString.
        /// </summary>
        public const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public readonly Form Form;

        public ProbadorEnHilo(Func<Form> crear)
        {
            var mostrado = new ManualResetEventSlim();
            Form = HiloUI.En(() =>
            {
                Form f = crear();
                f.Shown += (s, e) => mostrado.Set();
                f.Show();
                return f;
            });
            // Waits for Shown, not just for the form to exist, so that later field reads and
            // screen captures see a visible window; the wait gives up after 30 s.
            Assert.True(mostrado.Wait(30000), "el formulario no llegó a mostrarse");
        }

        /// <summary>
        /// Form.Invoke runs the delegate on the thread that owns the form and returns its boxed
        /// result, which is cast back to T.
        /// </summary>
        public T En<T>(Func<T> f) => (T)Form.Invoke(f);

        public T Campo<T>(string nombre) => En(() => (T)Form.GetType().GetField(nombre, Privado).GetValue(Form));

        /// <summary>
        /// Polls every 20 ms and fails after 5 s with the message "no llegó: " followed by que.
        /// </summary>
        public static void Esperar(Func<bool> condicion, string que)
        {
            var reloj = Stopwatch.StartNew();
            while (!condicion())
            {
                Assert.True(reloj.ElapsedMilliseconds < 5000, "no llegó: " + que);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // Close goes through Invoke because it must run on the form's own thread.
            Form.Invoke(new Action(Form.Close));
        }
    }

    public class ProbadorTecladoTests
    {
        /// <summary>
        /// Waits for xdotool to exit so that the key event has been sent before polling starts.
        /// </summary>
        private static void Xdotool(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
        }

        [Fact]
        public void LasTeclasDeLaPantallaXEncienden_SuBoton_AzulPulsadaVerdeSoltada()
        {
            using (var v = new ProbadorEnHilo(() => new FormProbadorTeclado()))
            {
                var botones = v.Campo<Dictionary<string, Button>>("_teclasButtons");
                // Pairs an xdotool key name with the key of the matching button in _teclasButtons.
                foreach (var tecla in new[] { ("Shift_R", "key_rshift"), ("F5", "key_f5") })
                {
                    Func<int> color = () => v.En(() => botones[tecla.Item2].BackColor.ToArgb());
                    Xdotool("keydown " + tecla.Item1);
                    // The button must turn DodgerBlue while held and SeaGreen after release.
                    ProbadorEnHilo.Esperar(() => color() == Color.DodgerBlue.ToArgb(), tecla.Item1 + " azul");
                    Xdotool("keyup " + tecla.Item1);
                    ProbadorEnHilo.Esperar(() => color() == Color.SeaGreen.ToArgb(), tecla.Item1 + " verde");
                }
            }
        }

        [Theory]
        [InlineData(0xC0, "Key_Ñ", "Key_OemTilde")]
        [InlineData(0xBA, "Key_BracketLeft", "Key_Ñ")]
        [InlineData(0xDC, "Key_OemTilde", "Key_Backslash")]
        [InlineData(0xDB, "Key_Minus", "Key_BracketLeft")]
        [InlineData(0xBB, "Key_BracketRight", "Key_Plus")]
        [InlineData(0xDD, "Key_Plus", "Key_BracketRight")]
        [InlineData(0xBD, "Key_Slash", "Key_Minus")]
        [InlineData(0xBF, "Key_Backslash", "Key_Slash")]
        public void LosSignosDependenDeLaDistribucion(int vk, string es, string us)
        {
            // Each row maps one virtual-key code to two ids, one for ES and one for EN; for
            // example 0xC0 gives Key_Ñ under ES and Key_OemTilde under EN.
            MethodInfo obtener = typeof(FormProbadorTeclado).GetMethod("ObtenerIdBoton", ProbadorEnHilo.Privado);
            HiloUI.En(() =>
            {
                using (var f = new FormProbadorTeclado())
                {
                    Assert.Equal(es, obtener.Invoke(f, new object[] { vk, "ES" }));
                    Assert.Equal(us, obtener.Invoke(f, new object[] { vk, "EN" }));
                }
                // HiloUI.En takes a function, so a dummy 0 is returned.
                return 0;
            });
        }
    }

    public class ProbadorCamaraTests
    {
        [Fact]
        public void LaCamaraConectaYLaVistaPreviaSeMueve()
        {
            using (var v = new ProbadorEnHilo(() => new FormProbadorCamara()))
            {
                // Si no conecta, el formulario pone el identificador a cero tras el aviso.
                Assert.NotEqual(IntPtr.Zero, v.Campo<IntPtr>("hWndC"));
                var caja = v.Campo<PictureBox>("pictureBoxCamara");
                // Brings the form to the front so that CopyFromScreen captures the preview and not
                // a window covering it.
                v.En(() => { v.Form.BringToFront(); return 0; });
                // Captures the top-left 200×100 area of the picture box, converted to screen
                // coordinates.
                Rectangle r = v.En(() => caja.RectangleToScreen(new Rectangle(0, 0, 200, 100)));
                Func<Bitmap> captura = () =>
                {
                    var b = new Bitmap(r.Width, r.Height);
                    using (var g = Graphics.FromImage(b)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    return b;
                };
                Thread.Sleep(300);
                Bitmap antes = captura();
                Thread.Sleep(300);
                Bitmap despues = captura();
                int distintos = 0, color = 0;
                // Samples every 5th pixel of row 10, which is 40 samples at width 200. More than
                // 20 non-black samples count as drawing, and any change between the two captures
                // counts as movement.
                for (int x = 0; x < r.Width; x += 5)
                {
                    if (antes.GetPixel(x, 10) != despues.GetPixel(x, 10)) distintos++;
                    if (antes.GetPixel(x, 10).ToArgb() != Color.Black.ToArgb()) color++;
                }
                Assert.True(color > 20, "la vista previa no dibuja");
                Assert.True(distintos > 0, "la imagen no se mueve");
            }
        }
    }

    public class ReproductorAudioTests
    {
        private static long Posicion()
        {
            var sb = new StringBuilder(128);
            // Uses the alias cancion and a 128-character reply buffer, then parses the reply as a
            // number.
            typeof(FormReproductorAudio).GetMethod("mciSendString", ProbadorEnHilo.Privado)
                .Invoke(null, new object[] { "status cancion position", sb, 128, IntPtr.Zero });
            return long.Parse(sb.ToString());
        }

        private static ProbadorEnHilo Abrir(out string carpeta)
        {
            string c = carpeta = Entorno.CarpetaTemporal();
            return new ProbadorEnHilo(() => new FormReproductorAudio(c));
        }

        [Fact]
        public void LaCancionSuenaAvanzaYSeDetieneEnPausa()
        {
            using (var v = Abrir(out string carpeta))
            {
                // 139 tramas MPEG-2 capa III de 576 muestras a 16 kHz
                Assert.True(File.Exists(Path.Combine(carpeta, "cancion.mp3")));
                var barra = v.Campo<TrackBar>("trackBarSeek");
                // 139 frames × 576 samples = 80064 samples, and 80064 / 16000 Hz = 5.004 s, which
                // matches the maximum of 5004.
                Assert.Equal(5004, v.En(() => barra.Maximum));
                ProbadorEnHilo.Esperar(() => v.En(() => barra.Value) > 200, "la barra avanza");
                // Clicking during playback pauses it, so the position must not change over the
                // next 300 ms.
                v.En(() => { v.Campo<Button>("btnPlayPause").PerformClick(); return 0; });
                long pausa = Posicion();
                Thread.Sleep(300);
                Assert.Equal(pausa, Posicion());
            }
        }

        [Fact]
        public void TrasBuscarSoloVuelveASonarSiSonaba()
        {
            using (var v = Abrir(out _))
            {
                var barra = v.Campo<TrackBar>("trackBarSeek");
                MethodInfo soltar = typeof(FormReproductorAudio).GetMethod("trackBarSeek_MouseUp", ProbadorEnHilo.Privado);
                // Sets the bar and calls the MouseUp handler directly, with a null sender and null
                // args.
                Func<int, int> buscar = ms => v.En(() => { barra.Value = ms; soltar.Invoke(v.Form, new object[] { null, null }); return 0; });

                buscar(1000);
                Thread.Sleep(300);
                // The song was playing, so after a seek to 1000 it plays on and reads 1200–2500
                // after 300 ms.
                Assert.InRange(Posicion(), 1200, 2500);

                v.En(() => { v.Campo<Button>("btnPlayPause").PerformClick(); return 0; });
                buscar(3000);
                Thread.Sleep(300);
                // After pausing, a seek to 3000 must not restart playback, so the position stays
                // exactly 3000.
                Assert.Equal(3000, Posicion());
            }
        }
    }
}
