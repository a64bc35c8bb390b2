/*
 * Builds the main window with three tabs: colour calibration, diagnosis and testers. The Colours
 * tab starts or stops a CalibracionServer, asks before HDR or automatic colour management is
 * turned off, and shows the server URL as a QR code. The Diagnosis tab opens FormDiagnosticoIA and
 * keeps the disk results it returns for the next opening. The Testers tab opens each tester
 * modally. The class also holds static helpers used across the program: appending to the log under
 * a lock, uploading that log to the first server that accepts it, describing exception chains, and
 * running a hidden process with a timeout.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using QRCoder;

namespace VelmeRa
{
    // Ventana principal: una pestaña por herramienta del taller.
    public class MainForm : Form
    {
        /// <summary>Carpeta de datos del programa (el log, la canción, los registros).</summary>
        internal static readonly string RutaDatos = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obvero", "VelmeRa");

        /// <summary>
        /// The path is rebuilt on every read from RutaDatos, so it always sits in the data folder.
        /// </summary>
        internal static string RutaLog { get { return Path.Combine(RutaDatos, "VelmeRa_Log.txt"); } }

        /// <summary>
        /// Serialises log appends, because RegistrarEnLog is also called from background tasks such
        /// as the log upload.
        /// </summary>
        private static readonly object BloqueoLog = new object();

        /// <summary>
        /// The tab pages must exist before the Construir methods run, since each one adds its
        /// controls to its page.
        /// </summary>
        private readonly TabControl pestanas;
        private readonly TabPage tabColores, tabDiagnostico, tabProbadores;

        public MainForm()
        {
            Text = "VelmeRa";
            ClientSize = new Size(900, 620);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = TemaVisual.FondoVentana;
            ForeColor = TemaVisual.TextoPrincipal;
            Font = new Font("Segoe UI", 9);

            pestanas = new TabControl { Dock = DockStyle.Fill };
            tabColores = NuevaPestana("Colores");
            tabDiagnostico = NuevaPestana("Diagnóstico");
            tabProbadores = NuevaPestana("Probadores");
            // The order given here is the order the tabs appear in.
            pestanas.TabPages.AddRange(new[] { tabColores, tabDiagnostico, tabProbadores });
            Controls.Add(pestanas);

            ConstruirColores();
            ConstruirDiagnostico();
            ConstruirProbadores();
            // The start line is written only after every tab has been built.
            RegistrarEnLog("INICIO", "OK", "VelmeRa " + Application.ProductVersion);
        }

        private static TabPage NuevaPestana(string titulo)
        {
            return new TabPage(titulo) { BackColor = TemaVisual.FondoVentana, ForeColor = TemaVisual.TextoPrincipal };
        }

        // ====================================================================
        //  Pestaña Colores
        // ====================================================================

        private CalibracionServer servidorColores;
        /// <summary>
        /// These controls are created in ConstruirColores and used later by the server toggle and
        /// the stop routine.
        /// </summary>
        private Button btnServidorColores;
        private PictureBox picQrColores;
        private TextBox txtEnlaceColores;
        private Label lblEstadoColores;
        private ListBox lstMensajesColores;

        private void ConstruirColores()
        {
            var titulo = new Label
            {
                Text = "Calibración de colores con el celular",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                ForeColor = TemaVisual.AcentoCian,
                Location = new Point(20, 16),
                AutoSize = true
            };
            var ayuda = new Label
            {
                Text = "Inicia el servidor y escanea el código QR con el celular (misma red Wi-Fi que el PC).\n"
                    + "Esc o un clic sobre el patrón cancelan la calibración.",
                ForeColor = TemaVisual.TextoSecundario,
                Location = new Point(20, 48),
                Size = new Size(840, 36)
            };
            btnServidorColores = new Button { Text = "Iniciar servidor", Location = new Point(20, 92), Size = new Size(170, 34) };
            TemaVisual.EstilizarBoton(btnServidorColores, true);
            btnServidorColores.Click += (s, e) => AlternarServidorColores();
            var btnRestablecer = new Button { Text = "Restablecer colores", Location = new Point(200, 92), Size = new Size(170, 34) };
            TemaVisual.EstilizarBoton(btnRestablecer, false);
            // The lambda reads lblEstadoColores when the button is clicked, after the field has
            // been assigned further down. The label shows whatever text RestablecerTodo returns.
            btnRestablecer.Click += (s, e) => lblEstadoColores.Text = CalibracionServer.RestablecerTodo();
            lblEstadoColores = new Label
            {
                ForeColor = TemaVisual.TextoPrincipal,
                Location = new Point(20, 134),
                Size = new Size(840, 36)
            };
            picQrColores = new PictureBox
            {
                Location = new Point(20, 176),
                Size = new Size(260, 260),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = TemaVisual.FondoCard
            };
            txtEnlaceColores = new TextBox
            {
                Location = new Point(20, 446),
                Size = new Size(840, 24),
                ReadOnly = true,
                BackColor = TemaVisual.FondoCard,
                ForeColor = TemaVisual.TextoPrincipal,
                BorderStyle = BorderStyle.FixedSingle
            };
            lstMensajesColores = new ListBox
            {
                Location = new Point(300, 176),
                Size = new Size(560, 260),
                BackColor = TemaVisual.FondoCard,
                ForeColor = TemaVisual.TextoPrincipal,
                BorderStyle = BorderStyle.FixedSingle,
                HorizontalScrollbar = true
            };
            tabColores.Controls.AddRange(new Control[] { titulo, ayuda, btnServidorColores, btnRestablecer, lblEstadoColores, picQrColores, txtEnlaceColores, lstMensajesColores });
            // Closing the window stops a running server. The stop routine does nothing if no
            // server is running.
            FormClosed += (s, e) => DetenerServidorColores();
        }

        private void AlternarServidorColores()
        {
            // A non-null server means one is running, so this click stops it.
            if (servidorColores != null)
            {
                DetenerServidorColores();
                return;
            }
            var srv = new CalibracionServer(this);
            // BeginInvoke queues each message on the UI thread without blocking the caller.
            // Setting TopIndex then scrolls the list to the newest entry.
            srv.AlMensaje = m => BeginInvoke(new Action(() =>
            {
                lstMensajesColores.Items.Add(m);
                lstMensajesColores.TopIndex = lstMensajesColores.Items.Count - 1;
            }));
            // Con HDR o la gestión automática del color Windows ignora la corrección: se pide permiso
            // para apagarlos mientras se calibra.
            if (DetectorHdr.ModoPrincipal(out _) != ModoColor.Sdr)
            {
                // The question is asked only when the main monitor is not SDR. If the colour mode
                // cannot be read, ModoPrincipal reports Sdr, so no question appears and the
                // permission flag stays unset.
                srv.PermisoApagarModoColor = MessageBox.Show(this,
                    "El monitor principal tiene activado el HDR o la gestión automática del color, y con ellos Windows ignora la calibración.\n\n"
                    + "¿Permites que VelmeRa los apague para calibrar? Si la calibración no termina, se vuelven a encender.",
                    "Colores", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            }
            // On failure, servidorColores stays null, so the next click tries a fresh start.
            if (!srv.Iniciar())
            {
                lblEstadoColores.Text = "No se pudo iniciar el servidor: " + srv.Motivo;
                return;
            }
            // The server is stored only after it has started, which keeps the toggle and the stop
            // routine consistent.
            servidorColores = srv;
            btnServidorColores.Text = "Detener servidor";
            txtEnlaceColores.Text = srv.UrlQr;
            // The URL is encoded at error-correction level M into PNG bytes at 8 pixels per
            // module.
            using (var qr = new QRCodeGenerator())
            using (var datos = qr.CreateQrCode(srv.UrlQr, QRCodeGenerator.ECCLevel.M))
            using (var ms = new MemoryStream(new PngByteQRCode(datos).GetGraphic(8)))
            using (var img = Image.FromStream(ms))
            {
                // The image is copied into a new Bitmap because an image from Image.FromStream
                // needs its stream to stay open. The copy lets the stream and the decoded image be
                // disposed here.
                picQrColores.Image = new Bitmap(img);
            }
            lblEstadoColores.Text = "Servidor iniciado: escanea el código QR con el celular.";
        }

        private void DetenerServidorColores()
        {
            // Both the button and FormClosed call this routine, so the null check makes a second
            // call harmless.
            if (servidorColores == null) return;
            servidorColores.Detener();
            servidorColores = null;
            btnServidorColores.Text = "Iniciar servidor";
            txtEnlaceColores.Text = "";
            picQrColores.Image = null;
            lblEstadoColores.Text = "Servidor detenido.";
        }

        // ====================================================================
        //  Pestaña Diagnóstico
        // ====================================================================

        private static readonly System.Net.Http.HttpClient HttpLog = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// A single thermal test lives for the whole window, so its last report is still there when
        /// the dialog is reopened.
        /// </summary>
        private readonly TestTermico testTermico = new TestTermico(60);
        /// <summary>
        /// Stays null until a diagnosis dialog hands back analysed disks.
        /// </summary>
        private System.Collections.Generic.List<SaludDisco> discosAnalizados;

        private void ConstruirDiagnostico()
        {
            var titulo = new Label
            {
                Text = "Diagnóstico del equipo", Location = new Point(20, 20), AutoSize = true,
                Font = new Font("Segoe UI", 14, FontStyle.Bold)
            };
            var descripcion = new Label
            {
                Text = "Mide el uso de CPU, RAM, disco y GPU y qué programas lo causan, revisa discos, batería, "
                    + "temperatura y lo que arranca con Windows; el servidor explica por qué el equipo va lento y qué hacer o comprar.",
                Location = new Point(20, 60), Size = new Size(840, 40), ForeColor = TemaVisual.TextoSecundario
            };
            var boton = new Button { Text = "Diagnóstico con IA", Location = new Point(20, 110), Size = new Size(220, 40) };
            TemaVisual.EstilizarBoton(boton, true);
            boton.Click += (s, e) => AbrirDiagnosticoIA();
            tabDiagnostico.Controls.AddRange(new Control[] { titulo, descripcion, boton });
        }

        private void AbrirDiagnosticoIA()
        {
            // El celular y el token del usuario vienen de App.config, en lugar del inicio de sesión.
            using (var f = new FormDiagnosticoIA(testTermico.Ejecutar, () => testTermico.Reporte, () => discosAnalizados,
                HayBateria(), Ajuste("Celular"), Ajuste("Token"), Application.ProductVersion, RegistrarEnLog))
            {
                f.ShowDialog(this);
                // If the dialog returns no disks, the earlier results are kept.
                discosAnalizados = f.DiscosAnalizados ?? discosAnalizados;
            }
        }

        /// <summary>Hay una batería del sistema (portátil); false si no se puede saber.</summary>
        private static bool HayBateria()
        {
            try
            {
                var estado = SystemInformation.PowerStatus.BatteryChargeStatus;
                // Reports false when the status is Unknown or when the NoSystemBattery flag is
                // set. A charging laptop gives a flag without NoSystemBattery and reports true.
                return estado != BatteryChargeStatus.Unknown && (estado & BatteryChargeStatus.NoSystemBattery) == 0;
            }
            catch (Exception ex)
            {
                RegistrarEnLog("DIAGNOSTICO", "ADVERTENCIA", "No se pudo saber si hay batería: " + DescribirExcepcion(ex, 300));
                return false;
            }
        }

        private static string Ajuste(string clave)
        {
            // A missing key yields an empty string, never null.
            return System.Configuration.ConfigurationManager.AppSettings[clave] ?? "";
        }

        /// <summary>Sube el log del programa con el motivo al servidor de diagnóstico, en segundo plano.</summary>
        internal static void SubirLogIntermedio(string motivo)
        {
            // The task is neither awaited nor observed. SubirLogAsync logs its own failures and
            // returns null.
            System.Threading.Tasks.Task.Run(() => SubirLogAsync(motivo, FormDiagnosticoIA.UrlsBase));
        }

        /// <summary>Envía el log a la primera base que lo acepte y devuelve esa base; si ninguna,
        /// lo deja en el log y devuelve null.</summary>
        internal static async System.Threading.Tasks.Task<string> SubirLogAsync(string motivo, string[] bases)
        {
            // ultimo holds the last failure text, so the final warning names the last base that
            // failed.
            string log, ultimo = "";
            try
            {
                // Sharing ReadWrite and Delete lets the log be read even while RegistrarEnLog has
                // it open for appending.
                using (var fs = new FileStream(RutaLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8)) log = sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                RegistrarEnLog("LOG", "ADVERTENCIA", "No se pudo leer el log para subirlo: " + DescribirExcepcion(ex, 300));
                return null;
            }
            string json = System.Text.Json.JsonSerializer.Serialize(new { motivo, version = Application.ProductVersion, log });
            // Bases are tried in order and the first successful answer wins. With an empty array,
            // only the warning is logged and null is returned.
            foreach (var b in bases)
            {
                try
                {
                    var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, b + "/api/velmera/log")
                    {
                        Content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json")
                    };
                    req.Headers.Add("X-User-Celular", Ajuste("Celular"));
                    req.Headers.Add("X-User-Token", Ajuste("Token"));
                    // A timeout on the shared 60-second client throws and is recorded like any
                    // other failure before the next base is tried.
                    using (var resp = await HttpLog.SendAsync(req))
                    {
                        if (resp.IsSuccessStatusCode)
                        {
                            RegistrarEnLog("LOG", "OK", "Log subido a " + b + " (" + motivo + ")");
                            return b;
                        }
                        // A non-success status is recorded, and the loop moves on to the next
                        // base.
                        ultimo = b + ": HTTP " + (int)resp.StatusCode;
                    }
                }
                catch (Exception ex)
                {
                    ultimo = b + ": " + DescribirExcepcion(ex, 300);
                }
            }
            RegistrarEnLog("LOG", "ADVERTENCIA", "No se pudo subir el log (" + motivo + "): " + ultimo);
            return null;
        }

        // ====================================================================
        //  Pestaña Probadores
        // ====================================================================

        private void ConstruirProbadores()
        {
            // The panel stacks the tester buttons top to bottom with a 24-pixel padding.
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(24) };
            panel.Controls.Add(NuevoBotonProbador("Probador de teclado", () => new FormProbadorTeclado()));
            panel.Controls.Add(NuevoBotonProbador("Probador de cámara", () => new FormProbadorCamara()));
            // Only the audio player gets the data folder.
            panel.Controls.Add(NuevoBotonProbador("Reproductor de audio", () => new FormReproductorAudio(RutaDatos)));
            tabProbadores.Controls.Add(panel);
        }

        // Cada probador se abre modal: el teclado, la cámara y el alias MCI son de uno en uno.
        private Button NuevoBotonProbador(string texto, Func<Form> crear)
        {
            var boton = new Button { Text = texto, Size = new Size(240, 44), Margin = new Padding(0, 0, 0, 12) };
            TemaVisual.EstilizarBoton(boton, true);
            boton.Click += (s, e) =>
            {
                // Each click builds a new form through the factory. The using block disposes it
                // once the modal dialog closes.
                using (Form probador = crear())
                {
                    probador.ShowDialog(this);
                }
            };
            return boton;
        }

        // ====================================================================
        //  Log y utilidades comunes
        // ====================================================================

        /// <summary>Añade una línea con fecha y hora al log del programa; un fallo se ignora.</summary>
        internal static void RegistrarEnLog(string seccion, string estado, string detalle)
        {
            // The timestamp uses local time, followed by the section and state in brackets.
            string linea = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] [" + seccion + "] [" + estado + "] " + detalle;
            lock (BloqueoLog)
            {
                try
                {
                    // The folder is created before each write, so the first line succeeds even
                    // when the data folder does not yet exist. Any write error is swallowed.
                    Directory.CreateDirectory(RutaDatos);
                    // UTF-8 without a byte-order mark, so appended lines never insert a mark into
                    // the file.
                    File.AppendAllText(RutaLog, linea + Environment.NewLine, new UTF8Encoding(false));
                }
                catch { }
            }
        }

        /// <summary>Tipo y mensaje de la excepción y de las internas, cortado a max caracteres.</summary>
        internal static string DescribirExcepcion(Exception ex, int max)
        {
            var sb = new StringBuilder();
            // Walks from the outer exception to the innermost one, giving for example
            // "IOException: a -> Win32Exception: b". The result is then cut to max characters.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" -> ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            string texto = sb.ToString();
            return texto.Length > max ? texto.Substring(0, max) : texto;
        }

        /// <summary>Ejecuta un programa sin ventana y devuelve su código de salida y su salida;
        /// si no termina a tiempo se mata y el código es -1.</summary>
        internal static Tuple<int, string> EjecutarOculto(string exe, string args, int timeoutMs)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            try
            {
                using (var p = new Process { StartInfo = psi })
                {
                    var salida = new StringBuilder();
                    // Output and error events arrive on other threads, so both append under the
                    // same lock. The two streams are interleaved in the order they arrive.
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (salida) salida.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (salida) salida.AppendLine(e.Data); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // When the time runs out, the process is killed and the output captured so far
                    // is returned with code -1.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        lock (salida) return Tuple.Create(-1, salida.ToString());
                    }
                    // WaitForExit with no timeout also waits for the redirected streams to finish,
                    // so the text is complete before it is read.
                    p.WaitForExit();
                    lock (salida) return Tuple.Create(p.ExitCode, salida.ToString());
                }
            }
            catch (Exception ex)
            {
                // A start failure, such as a missing executable, also gives -1, with the exception
                // text as the output.
                return Tuple.Create(-1, DescribirExcepcion(ex, 1000));
            }
        }
    }
}
