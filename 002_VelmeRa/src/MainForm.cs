using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace VelmeRa
{
    // Ventana principal: una pestaña por herramienta del taller.
    public class MainForm : Form
    {
        /// <summary>Carpeta de datos del programa (el log, la canción, los registros).</summary>
        internal static readonly string RutaDatos = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obvero", "VelmeRa");

        internal static string RutaLog { get { return Path.Combine(RutaDatos, "VelmeRa_Log.txt"); } }

        private static readonly object BloqueoLog = new object();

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
            pestanas.TabPages.AddRange(new[] { tabColores, tabDiagnostico, tabProbadores });
            Controls.Add(pestanas);

            ConstruirColores();
            ConstruirDiagnostico();
            ConstruirProbadores();
            RegistrarEnLog("INICIO", "OK", "VelmeRa " + Application.ProductVersion);
        }

        private static TabPage NuevaPestana(string titulo)
        {
            return new TabPage(titulo) { BackColor = TemaVisual.FondoVentana, ForeColor = TemaVisual.TextoPrincipal };
        }

        // ====================================================================
        //  Pestaña Colores
        // ====================================================================

        private void ConstruirColores()
        {
        }

        // ====================================================================
        //  Pestaña Diagnóstico
        // ====================================================================

        private void ConstruirDiagnostico()
        {
        }

        internal static void SubirLogIntermedio(string motivo)
        {
            throw new NotImplementedException("SubirLogIntermedio: issue del diagnóstico con IA");
        }

        // ====================================================================
        //  Pestaña Probadores
        // ====================================================================

        private void ConstruirProbadores()
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(24) };
            panel.Controls.Add(NuevoBotonProbador("Probador de teclado", () => new FormProbadorTeclado()));
            panel.Controls.Add(NuevoBotonProbador("Probador de cámara", () => new FormProbadorCamara()));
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
            string linea = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] [" + seccion + "] [" + estado + "] " + detalle;
            lock (BloqueoLog)
            {
                try
                {
                    Directory.CreateDirectory(RutaDatos);
                    File.AppendAllText(RutaLog, linea + Environment.NewLine, new UTF8Encoding(false));
                }
                catch { }
            }
        }

        /// <summary>Tipo y mensaje de la excepción y de las internas, cortado a max caracteres.</summary>
        internal static string DescribirExcepcion(Exception ex, int max)
        {
            var sb = new StringBuilder();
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
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (salida) salida.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (salida) salida.AppendLine(e.Data); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        lock (salida) return Tuple.Create(-1, salida.ToString());
                    }
                    p.WaitForExit();
                    lock (salida) return Tuple.Create(p.ExitCode, salida.ToString());
                }
            }
            catch (Exception ex)
            {
                return Tuple.Create(-1, DescribirExcepcion(ex, 1000));
            }
        }
    }
}
