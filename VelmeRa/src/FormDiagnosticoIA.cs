/*
 * Runs a one-shot machine diagnostic from a modal dialog. It samples resource usage on a
 * background thread, optionally runs or reuses a thermal test, and gathers disk health. It then
 * serializes everything as snake_case JSON and posts it to the first server base that accepts it.
 * The server answers with a job id, which is polled every three seconds on that same base until it
 * is ready, reports an error, fails five times in a row, or nine minutes pass. The answer is
 * rendered with section headings highlighted and can be copied; enCurso blocks re-entry and guards
 * closing, and baseUsada carries the chosen base from job creation to polling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelmeRa {
  // Diagnóstico con IA: recolecta uso de recursos (10 s),
  // test térmico opcional (ya hecho o repetido), salud de discos, batería y
  // programas de inicio; lo manda al servidor y muestra la recomendación para
  // el cliente. El servidor responde de forma asíncrona y se consulta con polling.
  internal sealed class FormDiagnosticoIA : Form {
    /// <summary>
    /// Bases are tried in this order; a non-null urlsBase passed to the constructor replaces this
    /// list.
    /// </summary>
    internal static readonly string[] UrlsBase = { "https://servidor-diagnostico.example", "http://localhost:4380" };
    /// <summary>
    /// One client is shared by every instance, and the 60 s timeout applies to each request
    /// separately. A timeout throws, so it moves job creation on to the next base and counts as one
    /// failure while polling.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// These headings are matched case-insensitively, ignoring a trailing colon, to decide which
    /// result lines get section styling.
    /// </summary>
    private static readonly string[] Secciones = {
      "DIAGNÓSTICO", "QUÉ ESTÁ FALLANDO", "QUÉ HACER AHORA", "QUÉ COMPRAR O CAMBIAR", "CUIDADOS"
    };
    private const int SegundosMuestreo = 10;
    /// <summary>
    /// The deadline is counted from the moment polling starts, not from the moment the collection
    /// starts.
    /// </summary>
    private const int MinutosEsperaIA = 9;

    /// <summary>
    /// A null test callback disables the checkbox. reporteTermico returns the JSON text of the
    /// latest thermal result, where empty means none. discosPrevios lets an earlier disk analysis
    /// be reused.
    /// </summary>
    private readonly Func<Task> ejecutarTestTermico;
    private readonly Func<string> reporteTermico;
    private readonly Func<List<SaludDisco>> discosPrevios;
    private readonly bool esLaptop;
    private readonly string celular;
    private readonly string token;
    private readonly string version;
    private readonly Action<string, string, string> log;
    private readonly string[] urlsBase;
    /// <summary>
    /// Holds the disk list used in the last run, whether reused or freshly analysed, so the caller
    /// can read it after the dialog closes; it stays null until a run reaches the disk stage.
    /// </summary>
    public List<SaludDisco> DiscosAnalizados { get; private set; }

    private Label lblTitulo, lblDescripcion, lblEstado;
    private CheckBox chkTermico;
    private Button btnIniciar, btnCopiar, btnCerrar;
    private ProgressBar barra;
    private RichTextBox rtbResultado;
    private bool enCurso;
    private string textoResultado = "";
    /// <summary>
    /// Set only by CrearTrabajoAsync when a base returns a job id; IniciarAsync reads it right
    /// after that call.
    /// </summary>
    private string baseUsada;

    public FormDiagnosticoIA(Func<Task> ejecutarTestTermico, Func<string> reporteTermico,
        Func<List<SaludDisco>> discosPrevios, bool esLaptop, string celular, string token,
        string version, Action<string, string, string> log, string[] urlsBase = null) {
      this.ejecutarTestTermico = ejecutarTestTermico;
      this.reporteTermico = reporteTermico;
      this.discosPrevios = discosPrevios;
      this.esLaptop = esLaptop;
      // Nulls become empty strings, so the identity headers and the User-Agent are always given
      // string values.
      this.celular = celular ?? "";
      this.token = token ?? "";
      this.version = version ?? "";
      this.log = log;
      this.urlsBase = urlsBase ?? UrlsBase;
      Construir();
    }

    private void Construir() {
      Text = "Diagnóstico con IA";
      ClientSize = new Size(820, 640);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterParent;
      ShowInTaskbar = false;
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

      lblTitulo = new Label {
        Text = "🤖 Diagnóstico con IA",
        Location = new Point(20, 16), Size = new Size(780, 30),
        Font = new Font("Segoe UI", 14, FontStyle.Bold)
      };
      lblDescripcion = new Label {
        Text = "Mide durante " + SegundosMuestreo + " segundos el uso de CPU, RAM, disco y GPU y qué programas lo causan, revisa discos, batería, temperatura y lo que arranca con Windows. Con eso la IA del servidor explica por qué el equipo está lento y qué hacer o comprar. Úselo con el equipo como lo usa el cliente (si se pone lento con algún programa, ábralo antes).",
        Location = new Point(20, 50), Size = new Size(780, 52),
        Font = new Font("Segoe UI", 9)
      };
      // Reads the thermal report once while building the dialog. An existing result leaves the box
      // unchecked so it is reused. Without one, the box starts checked only when a test can run.
      var yaHay = !string.IsNullOrEmpty(reporteTermico?.Invoke());
      chkTermico = new CheckBox {
        Text = yaHay
          ? "Repetir el test térmico (ya hay uno de esta sesión; tarda ~1 minuto y pone CPU y GPU al máximo)"
          : "Incluir el test térmico (tarda ~1 minuto y pone CPU y GPU al máximo): detecta si se frena por calor",
        Checked = !yaHay && ejecutarTestTermico != null,
        Enabled = ejecutarTestTermico != null,
        Location = new Point(22, 106), Size = new Size(780, 24),
        Font = new Font("Segoe UI", 9)
      };
      btnIniciar = new Button { Text = "▶ Iniciar diagnóstico", Location = new Point(20, 138), Size = new Size(200, 38) };
      // After its initial UI setup, IniciarAsync catches its own exceptions, so failures are shown
      // in the status label instead of escaping the handler.
      btnIniciar.Click += async (s, e) => await IniciarAsync();
      btnCopiar = new Button { Text = "📋 Copiar resultado", Location = new Point(230, 138), Size = new Size(180, 38), Enabled = false };
      btnCopiar.Click += (s, e) => {
        try { Clipboard.SetText(textoResultado); lblEstado.Text = "Resultado copiado: puede pegarlo en WhatsApp o en un correo para el cliente."; }
        catch (Exception ex) { lblEstado.Text = "No se pudo copiar: " + ex.Message; }
      };
      btnCerrar = new Button { Text = "Cerrar", Location = new Point(700, 138), Size = new Size(100, 38) };
      btnCerrar.Click += (s, e) => Close();
      barra = new ProgressBar {
        Location = new Point(20, 186), Size = new Size(780, 6),
        Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Visible = false
      };
      lblEstado = new Label {
        Location = new Point(20, 198), Size = new Size(780, 22), AutoEllipsis = true,
        Font = new Font("Segoe UI", 9, FontStyle.Italic)
      };
      rtbResultado = new RichTextBox {
        Location = new Point(20, 226), Size = new Size(780, 396),
        ReadOnly = true, BorderStyle = BorderStyle.None,
        Font = new Font("Segoe UI", 10), DetectUrls = false,
        ScrollBars = RichTextBoxScrollBars.Vertical
      };
      Controls.AddRange(new Control[] { lblTitulo, lblDescripcion, chkTermico, btnIniciar, btnCopiar, btnCerrar, barra, lblEstado, rtbResultado });
      AplicarTema();

      // A confirmed close disposes the form, and the pending steps in IniciarAsync and
      // EsperarResultadoAsync check IsDisposed and stop.
      FormClosing += (s, e) => {
        if (enCurso && MessageBox.Show(this, "El diagnóstico sigue en curso. ¿Cerrar de todos modos?",
            "Diagnóstico con IA", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
          e.Cancel = true;
        }
      };
    }

    private void AplicarTema() {
      BackColor = TemaVisual.FondoVentana;
      ForeColor = TemaVisual.TextoPrincipal;
      lblTitulo.ForeColor = TemaVisual.TextoPrincipal;
      lblDescripcion.ForeColor = TemaVisual.TextoSecundario;
      lblEstado.ForeColor = TemaVisual.TextoSecundario;
      chkTermico.ForeColor = TemaVisual.TextoPrincipal;
      rtbResultado.BackColor = TemaVisual.FondoCard;
      rtbResultado.ForeColor = TemaVisual.TextoPrincipal;
      TemaVisual.EstilizarBoton(btnIniciar, true);
      TemaVisual.EstilizarBoton(btnCopiar, false);
      TemaVisual.EstilizarBoton(btnCerrar, false);
    }

    /// <summary>
    /// Serves as the progress callback for the collector running on a pool thread, so calls from
    /// other threads are marshalled with BeginInvoke. A post that races with disposal throws, and
    /// that exception is swallowed.
    /// </summary>
    private void Estado(string texto) {
      if (IsDisposed) return;
      if (InvokeRequired) {
        try { BeginInvoke(new Action(() => Estado(texto))); } catch { }
        return;
      }
      lblEstado.Text = texto;
    }

    /// <summary>
    /// A failing log callback never interrupts the diagnostic.
    /// </summary>
    private void Log(string estado, string detalle) {
      try { log?.Invoke("DiagnosticoIA", estado, detalle); } catch { }
    }

    private async Task IniciarAsync() {
      // Guards against a second click arriving before the button is disabled.
      if (enCurso) return;
      enCurso = true;
      btnIniciar.Enabled = false;
      chkTermico.Enabled = false;
      btnCopiar.Enabled = false;
      barra.Visible = true;
      rtbResultado.Clear();
      var reloj = Stopwatch.StartNew();
      try {
        Log("INICIO", "Test térmico incluido: " + (chkTermico.Checked ? "sí" : "no"));
        // Sampling runs off the UI thread so the dialog stays responsive; status text returns
        // through Estado.
        var datos = await Task.Run(() => RecolectorDiagnostico.Recolectar(SegundosMuestreo,
          esLaptop, version, Estado));
        // If the form was closed during sampling, neither the thermal test nor the upload runs.
        if (IsDisposed) return;
        // The checkbox is disabled during the run, so its value here is still the one chosen at
        // start.
        if (chkTermico.Checked && ejecutarTestTermico != null) {
          Estado("Test térmico en curso (~1 minuto): CPU y GPU a máxima carga, no use el equipo...");
          // A failed thermal test is recorded as a collection warning rather than aborting the
          // run.
          try { await ejecutarTestTermico(); }
          catch (Exception ex) { datos.AvisosRecoleccion.Add("termico: " + ex.Message); }
        }
        // Read after the optional test, so it returns the fresh result or, if the test was
        // skipped, the earlier one.
        var termico = reporteTermico?.Invoke();
        if (!string.IsNullOrEmpty(termico)) {
          // Clone is required because the document is disposed when the using ends, and its
          // elements can no longer be read after that.
          try { using (var doc = JsonDocument.Parse(termico)) datos.Termico = doc.RootElement.Clone(); }
          catch (Exception ex) { datos.AvisosRecoleccion.Add("termico: " + ex.Message); }
        }
        Estado("Revisando la salud de los discos...");
        var discos = discosPrevios?.Invoke();
        // A new analysis runs only when no earlier list was supplied or it is empty.
        if (discos == null || discos.Count == 0) {
          discos = await Task.Run(() => LectorSaludDiscos.Analizar());
        }
        DiscosAnalizados = discos;
        datos.DiscosSalud = RecolectorDiagnostico.ConvertirDiscos(discos);
        // The anonymous wrapper puts the payload under a single "datos" key. SnakeCaseLower
        // renames properties, so AvisosRecoleccion becomes avisos_recoleccion.
        var json = JsonSerializer.Serialize(new { datos }, new JsonSerializerOptions {
          PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });
        // Missing CPU or RAM sections are logged as -1, and a missing RAM total is logged as 0.
        Log("DATOS", string.Format("{0} bytes; CPU {1:F0} %, RAM {2:F0} % de {3} GB, {4} discos, {5} procesos; avisos: {6}",
          json.Length, datos.Cpu?.Uso?.Promedio ?? -1, datos.Ram?.Uso?.Promedio ?? -1, datos.Ram?.TotalGb ?? 0,
          datos.DiscosSalud.Count, datos.ProcesosTotales, string.Join(" | ", datos.AvisosRecoleccion)));

        if (IsDisposed) return;
        Estado("Enviando los datos al servidor...");
        var id = await CrearTrabajoAsync(json);
        // A null id means CrearTrabajoAsync already showed the reason; the finally block still
        // restores the UI.
        if (id == null) return;
        var bUsada = baseUsada;
        Log("ENVIADO", "Trabajo " + id + " en " + bUsada);
        // Polls the base that accepted the job, using a local copy of baseUsada.
        var resultado = await EsperarResultadoAsync(bUsada, id);
        if (resultado == null) return;
        var raiz = resultado.Value;
        var respuesta = Cadena(raiz, "respuesta");
        var motor = Cadena(raiz, "motor");
        var modelo = Cadena(raiz, "modelo");
        MostrarResultado(respuesta, motor);
        Log("RESULTADO", string.Format("motor={0} modelo={1} segundos_servidor={2} total={3:F0}s error_ia={4}",
          motor, modelo, Cadena(raiz, "segundos"), reloj.Elapsed.TotalSeconds, Cadena(raiz, "error_ia")));
        // Only the engine value "lmstudio" counts as an AI answer; any other value is presented as
        // the rule-based fallback.
        Estado(motor == "lmstudio"
          ? "Diagnóstico listo (" + reloj.Elapsed.TotalSeconds.ToString("F0") + " s). Puede copiarlo para enviárselo al cliente."
          : "La IA no estaba disponible: este es el diagnóstico automático por reglas del taller (mismas recomendaciones, redacción más simple).");
      } catch (Exception ex) {
        Estado("Error: " + ex.Message);
        Log("ERROR", MainForm.DescribirExcepcion(ex, 4000));
      } finally {
        enCurso = false;
        barra.Visible = false;
        btnIniciar.Enabled = true;
        btnIniciar.Text = "↻ Repetir diagnóstico";
        chkTermico.Enabled = ejecutarTestTermico != null;
        // Unchecking makes the next run reuse the thermal result through reporteTermico instead of
        // repeating the test.
        chkTermico.Checked = false;  // la próxima pasada reutiliza el test térmico hecho
      }
    }

    /// <summary>
    /// A 404, any other non-success status, an exception, or a reply without an id moves on to the
    /// next base. A 403 ends the attempt at once without trying the rest. It returns the id, or
    /// null after showing the reason.
    /// </summary>
    private async Task<string> CrearTrabajoAsync(string json) {
      string ultimoDetalle = "";
      bool sinRuta = false;
      foreach (var urlBase in urlsBase) {
        try {
          using (var resp = await EnviarAsync(urlBase + "/api/velmera/diagnostico_ia", json)) {
            var cuerpo = await resp.Content.ReadAsStringAsync();
            if (resp.StatusCode == HttpStatusCode.NotFound) {
              sinRuta = true;
              ultimoDetalle = "HTTP 404";
              continue;
            }
            if (resp.StatusCode == HttpStatusCode.Forbidden) {
              Estado(MensajeServidor(cuerpo, "El servidor rechazó la sesión."));
              Log("ERROR", "[RECHAZADO] 403: " + cuerpo);
              return null;
            }
            if (!resp.IsSuccessStatusCode) {
              ultimoDetalle = "HTTP " + (int)resp.StatusCode + " " + MensajeServidor(cuerpo, "");
              continue;
            }
            using (var doc = JsonDocument.Parse(cuerpo)) {
              var idTrabajo = Cadena(doc.RootElement, "id");
              if (string.IsNullOrEmpty(idTrabajo)) { ultimoDetalle = "respuesta sin id"; continue; }
              baseUsada = urlBase;
              return idTrabajo;
            }
          }
        } catch (Exception ex) {
          ultimoDetalle = ex.GetType().Name + ": " + ex.Message;
        }
      }
      // Any 404 seen wins over other errors. For example, if the first base times out and the
      // second returns 404, the "not active" message is shown.
      if (sinRuta) {
        Estado("El servidor todavía no tiene activo el diagnóstico con IA (HTTP 404). Intente más tarde.");
        Log("ERROR", "[SIN-RUTA] El servidor respondió 404 a /api/velmera/diagnostico_ia");
      } else {
        Estado("No se pudo contactar al servidor de diagnóstico (" + ultimoDetalle + "). Revise la conexión a Internet.");
        Log("ADVERTENCIA", "[SIN-SERVIDOR] " + ultimoDetalle);
      }
      return null;
    }

    /// <summary>
    /// Returns a clone of the root of the "listo" reply, or null once the reason has been shown.
    /// </summary>
    private async Task<JsonElement?> EsperarResultadoAsync(string baseUrl, string id) {
      var jsonId = JsonSerializer.Serialize(new { id = id });
      var limite = DateTime.Now.AddMinutes(MinutosEsperaIA);
      int fallosSeguidos = 0;
      while (DateTime.Now < limite) {
        // The wait comes before each request, so the first query happens 3 s after the upload.
        // That allows at most 180 queries in nine minutes, fewer when requests are slow.
        await Task.Delay(3000);
        if (IsDisposed) return null;
        try {
          using (var resp = await EnviarAsync(baseUrl + "/api/velmera/diagnostico_ia/estado", jsonId)) {
            var cuerpo = await resp.Content.ReadAsStringAsync();
            // A 404 here means the server no longer knows the job, so polling stops without
            // retrying.
            if (resp.StatusCode == HttpStatusCode.NotFound) {
              Estado(MensajeServidor(cuerpo, "El diagnóstico se perdió en el servidor.") + " Pulse \"Repetir diagnóstico\".");
              Log("ERROR", "[PERDIDO] " + cuerpo);
              return null;
            }
            // Other HTTP errors are thrown so they share the consecutive-failure counter with
            // network and parse exceptions.
            if (!resp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + (int)resp.StatusCode);
            // Any successful reply resets the count. Four failures, a success, then four more
            // failures keep polling.
            fallosSeguidos = 0;
            using (var doc = JsonDocument.Parse(cuerpo)) {
              var raiz = doc.RootElement;
              var estado = Cadena(raiz, "estado");
              if (estado == "listo") return raiz.Clone();
              if (estado == "error") {
                Estado("El servidor no pudo hacer el diagnóstico: " + Cadena(raiz, "error"));
                Log("ERROR-SERVIDOR", Cadena(raiz, "error"));
                return null;
              }
              var etapa = Cadena(raiz, "etapa");
              // Any estado other than "listo" or "error" counts as still running, and the stage
              // text is shown when the server sends one.
              Estado((etapa.Length > 0 ? etapa : "Procesando") + "...  (la primera consulta del día puede tardar mientras el servidor carga la IA)");
            }
          }
        } catch (Exception ex) {
          // The fifth failure in a row ends polling; malformed JSON counts as a failure too.
          if (++fallosSeguidos >= 5) {
            Estado("Se perdió la conexión con el servidor (" + ex.Message + ").");
            Log("ADVERTENCIA", "[CONEXION] " + MainForm.DescribirExcepcion(ex, 600));
            return null;
          }
        }
      }
      Estado("El servidor tardó demasiado en responder. Intente de nuevo en unos minutos.");
      Log("ADVERTENCIA", "[TIEMPO] Sin respuesta en " + MinutosEsperaIA + " min");
      return null;
    }

    /// <summary>
    /// Every call builds a new request message, because a single HttpRequestMessage cannot be sent
    /// twice.
    /// </summary>
    private Task<HttpResponseMessage> EnviarAsync(string url, string json) {
      var req = new HttpRequestMessage(HttpMethod.Post, url) {
        Content = new StringContent(json, Encoding.UTF8, "application/json")
      };
      req.Headers.Add("X-User-Celular", celular);
      req.Headers.Add("X-User-Token", token);
      // Uses TryAddWithoutValidation because Add would throw if the version string breaks
      // product-token syntax.
      req.Headers.TryAddWithoutValidation("User-Agent", "VelmeRa-App/" + version);
      return Http.SendAsync(req);
    }

    private void MostrarResultado(string texto, string motor) {
      // Line endings are normalized so the split on '\n' works. textoResultado keeps the emojis,
      // and that text is what the copy button copies.
      textoResultado = (texto ?? "").Replace("\r\n", "\n").Trim();
      rtbResultado.Clear();
      var colorSeccion = TemaVisual.AcentoCian;
      // Not disposed: Mono's RichTextBox keeps the Font objects it is given and draws with them later.
      var fuenteSeccion = new Font("Segoe UI", 11, FontStyle.Bold);
      var fuenteTexto = new Font("Segoe UI", 10);
      // Blank or emoji-only lines are skipped. Each heading gets a blank line before it unless it
      // is the first text.
      foreach (var linea in textoResultado.Split('\n')) {
        var limpia = SinEmojis(linea).TrimEnd();
        if (limpia.Length == 0) continue;
        // Example: "qué hacer ahora:" trims to "qué hacer ahora" and matches "QUÉ HACER AHORA"
        // ignoring case.
        bool esSeccion = Secciones.Any(s => string.Equals(s, limpia.Trim().TrimEnd(':'), StringComparison.OrdinalIgnoreCase));
        if (esSeccion && rtbResultado.TextLength > 0) rtbResultado.AppendText("\n");
        // The caret moves to the end before the font and color are set, so the appended text takes
        // that formatting.
        rtbResultado.SelectionStart = rtbResultado.TextLength;
        rtbResultado.SelectionFont = esSeccion ? fuenteSeccion : fuenteTexto;
        rtbResultado.SelectionColor = esSeccion ? colorSeccion : TemaVisual.TextoPrincipal;
        rtbResultado.AppendText(limpia + "\n");
      }
      if (motor != "lmstudio") {
        rtbResultado.SelectionStart = rtbResultado.TextLength;
        rtbResultado.SelectionFont = fuenteTexto;
        rtbResultado.SelectionColor = TemaVisual.TextoSecundario;
        rtbResultado.AppendText("\n(Diagnóstico automático por reglas: la IA no estaba disponible.)\n");
      }
      // Returning the caret to the start scrolls the view to the top of the result.
      rtbResultado.SelectionStart = 0;
      rtbResultado.ScrollToCaret();
      btnCopiar.Enabled = textoResultado.Length > 0;
    }

    /// <summary>
    /// Drops every surrogate, which covers all characters outside the BMP, plus U+FE0F, U+200D and
    /// the U+2600–U+27BF block. For example, "⚠️ DIAGNÓSTICO" becomes " DIAGNÓSTICO", which still
    /// matches a heading after Trim.
    /// </summary>
    private static string SinEmojis(string s) {
      var sb = new StringBuilder(s.Length);
      foreach (char c in s) {
        if (char.IsSurrogate(c) || c == 0xFE0F || c == 0x200D) continue;
        if (c >= 0x2600 && c <= 0x27BF) continue;
        sb.Append(c);
      }
      var sinDobleEspacio = sb.ToString();
      while (sinDobleEspacio.Contains("  ")) sinDobleEspacio = sinDobleEspacio.Replace("  ", " ");
      return sinDobleEspacio;
    }

    /// <summary>
    /// Returns "" for a non-object, a missing property or a null; other non-string values use
    /// ToString, so the number 42.5 becomes "42.5".
    /// </summary>
    private static string Cadena(JsonElement e, string propiedad) {
      if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(propiedad, out var v)) {
        switch (v.ValueKind) {
          case JsonValueKind.String: return v.GetString() ?? "";
          case JsonValueKind.Undefined:
          case JsonValueKind.Null: return "";
          default: return v.ToString();  // números como "segundos"
        }
      }
      return "";
    }

    /// <summary>
    /// A body that is not JSON, or has no "mensaje" text, yields porDefecto.
    /// </summary>
    private static string MensajeServidor(string cuerpo, string porDefecto) {
      try {
        using (var doc = JsonDocument.Parse(cuerpo)) {
          var m = Cadena(doc.RootElement, "mensaje");
          return m.Length > 0 ? m : porDefecto;
        }
      } catch { return porDefecto; }
    }
  }
}
