using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelmeRa
{
    /// <summary>
    /// Control de la gama del monitor por medición en bucle cerrado, sin perfil de color.
    ///
    /// Mide el monitor con la cámara, ModeloCalibracion estima la corrección de los grises,
    /// se aplica en la rampa de gama de Windows, se mide de nuevo y se repite hasta que
    /// acierta o se acaban las pasadas. Ver ModeloCalibracion.cs.
    /// </summary>
    internal static class GammaRampControl
    {
        /// <summary>Candado de la LUT y de la sesión: lo toman el barrido y la finalización.</summary>
        internal static readonly object Bloqueo = new object();

        // Pasadas como máximo en una calibración.
        private const int TopePasadas = 12;

        /// <summary>LUT aplicada a cada canal, valores en 0..1. Empieza como identidad;
        /// se actualiza con cada barrido.</summary>
        public static double[] LutR = Identidad();
        public static double[] LutG = Identidad();
        public static double[] LutB = Identidad();

        /// <summary>¿Hay ahora una calibración en marcha en este PC? La abre IniciarSesion y la
        /// cierran Restablecer, AbortarSesion y CerrarSesion.</summary>
        public static bool SesionActiva { get; private set; }

        // Todo lo que cada pasada midió y se le fijó; de aquí lee el ajuste conjunto y de aquí
        // se elige la final.
        private static readonly List<ModeloCalibracion.Pasada> _pasadas = new List<ModeloCalibracion.Pasada>();

        // Corrección que pidió el modelo en la última pasada fijada o aplicada.
        private static double[][] _objetivo;

        // Niveles del barrido de la primera pasada; los siguientes deben tener los mismos.
        private static int _niveles;

        // Hay una corrección aplicada que todavía no se ha medido.
        private static bool _pendiente;

        // Atenuación de la última corrección FIJADA (0..1, 1 = la corrección entera). Con ella se
        // pide la siguiente pasada, para medir la respuesta donde de verdad está la pantalla, y se
        // informa de la final. Si Windows no acepta una corrección, queda en lo que sí aceptó.
        private static double _atenuacion = 1.0;

        // ====================================================================
        //  Tablas y conversiones
        // ====================================================================

        private static double[] Identidad()
        {
            double[] t = new double[256];
            // Example: i = 128 gives 0.502, which ToU16 turns into 32896.
            for (int i = 0; i < 256; i++) t[i] = i / 255.0;
            return t;
        }

        private static double[] DesdeRampa(ushort[] r)
        {
            double[] t = new double[256];
            // Inverse of ToU16: 65535 maps to 1.0 and 0 to 0.0.
            for (int i = 0; i < 256; i++) t[i] = r[i] / 65535.0;
            return t;
        }

        private static ushort ToU16(double v)
        {
            // Values outside 0..1 are clamped and NaN becomes 0, so a bad model output cannot wrap
            // around in the ushort cast.
            double r = Math.Round(v * 65535.0);
            if (double.IsNaN(r) || r < 0) r = 0;
            if (r > 65535) r = 65535;
            return (ushort)r;
        }

        internal static int Nivel(int L, int n)
        {
            // Nivel maps sweep index L to grey. Example: with n = 17 and L = 4, 255·4/16 = 63.75,
            // which rounds to 64. The first and last indices always give 0 and 255.
            return (int)Math.Round(255.0 * L / (n - 1), MidpointRounding.AwayFromZero);
        }

        // Gris (0..255) a índice de la escala de n niveles; la inversa de Nivel.
        // Redondea alejándose de cero para que un medio caiga en el nivel de arriba.
        private static int IndiceNivel(int v, int n)
        {
            return (int)Math.Round(v / 255.0 * (n - 1), MidpointRounding.AwayFromZero);
        }

        // ====================================================================
        //  Windows: rampa de gama
        // ====================================================================

        // Igual que RAMP { WORD Red[256]; WORD Green[256]; WORD Blue[256]; } de Windows.
        private struct RAMP
        {
            /// <summary>
            /// SizeConst must stay 256 for each channel so the struct marshals to the 1536-byte
            /// layout the gdi32 calls expect.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Red;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Green;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Blue;
        }

        [DllImport("gdi32.dll")]
        private static extern bool SetDeviceGammaRamp(IntPtr hDC, ref RAMP lpRamp);

        [DllImport("gdi32.dll")]
        private static extern bool GetDeviceGammaRamp(IntPtr hDC, ref RAMP lpRamp);

        // Un DC propio de la pantalla principal en vez del DC compartido de toda la pantalla.
        // set + get seguidos sobre hDC IntPtr.Zero pueden caer en DCs distintos (lee el de otra
        // pantalla o uno disputado con el escritorio): entonces el get no devuelve lo que acaba de
        // fijarse y se daría por mal escrito.
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        private static IntPtr AbrirDC(out bool creado)
        {
            creado = false;
            try
            {
                string disp = Screen.PrimaryScreen.DeviceName;
                if (!string.IsNullOrEmpty(disp))
                {
                    IntPtr dc = CreateDC(disp, disp, null, IntPtr.Zero);
                    if (dc != IntPtr.Zero) { creado = true; return dc; }
                }
            }
            catch { }
            // If no own DC could be made, the shared screen DC is used instead. CerrarDC releases
            // it rather than deleting it, because creado stays false.
            return GetDC(IntPtr.Zero);
        }

        private static void CerrarDC(IntPtr dc, bool creado)
        {
            // A zero handle means no DC was obtained, so there is nothing to release.
            if (dc == IntPtr.Zero) return;
            if (creado) DeleteDC(dc);
            else ReleaseDC(IntPtr.Zero, dc);
        }

        private static RAMP NuevaRampa()
        {
            return new RAMP { Red = new ushort[256], Green = new ushort[256], Blue = new ushort[256] };
        }

        // La LUT actual de la pantalla, como 3 tablas de ushort, o null si no se puede leer.
        private static ushort[][] LeerRampa()
        {
            IntPtr dc = AbrirDC(out bool creado);
            try
            {
                RAMP r = NuevaRampa();
                if (dc == IntPtr.Zero || !GetDeviceGammaRamp(dc, ref r)) return null;
                return new ushort[][] { r.Red, r.Green, r.Blue };
            }
            catch { return null; }
            finally { CerrarDC(dc, creado); }
        }

        // Escribe 3 rampas de ushort y comprueba, leyendo de nuevo, que se quedaron; si la
        // lectura no está disponible, da el set por bueno.
        private static bool EscribirRampa(ushort[] r, ushort[] g, ushort[] b)
        {
            IntPtr dc = AbrirDC(out bool creado);
            try
            {
                if (dc == IntPtr.Zero) return false;
                RAMP set = new RAMP { Red = r, Green = g, Blue = b };
                if (!SetDeviceGammaRamp(dc, ref set)) return false;
                RAMP back = NuevaRampa();
                // If the read-back is unavailable, the set call's success is the only evidence, so
                // the write is taken as accepted rather than retried.
                if (!GetDeviceGammaRamp(dc, ref back)) return true;
                for (int i = 0; i < 256; i++)
                {
                    // A read-back counts as matching if it is within 256 of what was written,
                    // which is one 8-bit step in 16-bit units. A driver that keeps only the high
                    // byte still passes; a real rejection or a silent substitution fails. Example:
                    // writing 32896 and reading back 32768 differs by 128, so it is accepted.
                    if (Math.Abs(back.Red[i] - r[i]) > 256 || Math.Abs(back.Green[i] - g[i]) > 256
                        || Math.Abs(back.Blue[i] - b[i]) > 256)
                        return false;
                }
                return true;
            }
            catch { return false; }
            finally { CerrarDC(dc, creado); }
        }

        // Escribe la LUT dada (0..1, la curva de salida de cada canal), pasada a 16 bits.
        // La rampa exige que sea no decreciente, así que cada valor se sube al anterior si
        // queda por debajo.
        private static bool EscribirLut(double[] lr, double[] lg, double[] lb)
        {
            ushort[] r = new ushort[256], g = new ushort[256], b = new ushort[256];
            for (int i = 0; i < 256; i++)
            {
                r[i] = ToU16(lr[i]);
                g[i] = ToU16(lg[i]);
                b[i] = ToU16(lb[i]);
            }
            // Each entry is raised to the one before it, because the ramp must never decrease. A
            // dip is flattened rather than rejected, so the written curve can differ slightly from
            // the requested one.
            for (int i = 1; i < 256; i++)
            {
                if (r[i] < r[i - 1]) r[i] = r[i - 1];
                if (g[i] < g[i - 1]) g[i] = g[i - 1];
                if (b[i] < b[i - 1]) b[i] = b[i - 1];
            }
            return EscribirRampa(r, g, b);
        }

        // Reescribe la LUT que hay ahora mismo en LutR/G/B sin cambiarla.
        public static bool AplicarLutActual()
        {
            lock (Bloqueo) return EscribirLut(LutR, LutG, LutB);
        }

        // ====================================================================
        //  Pantalla: prueba de efecto
        //
        //  Dice si Windows acepta un cambio real de la rampa.
        // ====================================================================

        // on == true: prueba a oscurecer la rampa al 80 % y, si no se acepta, al 90 %.
        // on == false: vuelve a escribir la LUT actual (AplicarLutActual).
        // Devuelve la atenuación aceptada en 0..1, o 0 si Windows no aceptó nada.
        public static double PruebaEfecto(bool on)
        {
            lock (Bloqueo)
            {
                if (!SesionActiva) return 0;

                // With on false, the current LUT is restored and the result is 1 if that write was
                // accepted or 0 if not.
                if (!on) return AplicarLutActual() ? 1.0 : 0.0;

                double[] escalones = { 0.80, 0.90 };
                foreach (double factor in escalones)
                {
                    double[] t = new double[256];
                    for (int i = 0; i < 256; i++) t[i] = factor * i / 255.0;
                    if (EscribirLut(t, t, t)) return factor;
                }
                // Both darkened ramps were refused, so the session LUT is written back and the
                // screen is not left in an unknown state.
                AplicarLutActual();
                return 0;
            }
        }

        // Copia de la LUT que un barrido acaba de fijar, para recuperarla sin volver a calcularla.
        public static double[][] CopiaLut()
        {
            // These are copies, so the caller cannot change the live LUT without the lock.
            lock (Bloqueo) return new[] { (double[])LutR.Clone(), (double[])LutG.Clone(), (double[])LutB.Clone() };
        }

        // El escritorio en limpio: la rampa que había antes de la sesión.
        private static ushort[][] _rampaAnterior;

        private static void OlvidarSesion()
        {
            SesionActiva = false;
            _rampaAnterior = null;
            ReiniciarPasadas(); // la siguiente sesión parte de cero, no de esta
        }

        private static void ReiniciarPasadas()
        {
            _pasadas.Clear();
            _objetivo = null;
            _atenuacion = 1.0;
            _niveles = 0;
            _pendiente = false;
        }

        // ====================================================================
        //  Pantalla: sesión de calibración (/calibrate, /restore)
        // ====================================================================

        // Deja la LUT en identidad y olvida la sesión: sigue la gama nativa del monitor.
        public static bool Restablecer()
        {
            lock (Bloqueo)
            {
                OlvidarSesion();
                LutR = Identidad(); LutG = Identidad(); LutB = Identidad();
                return AplicarLutActual();
            }
        }

        // /calibrate: guarda la rampa que hay ahora (para volver a ella luego), deja la
        // LUT en identidad y abre la sesión sobre gama nativa.
        public static bool IniciarSesion()
        {
            lock (Bloqueo)
            {
                // An open session is aborted first, so the ramp saved next is the pre-session one
                // and not an uncommitted correction.
                if (SesionActiva) AbortarSesion();
                // This may be null if the ramp cannot be read. AbortarSesion then falls back to
                // identity.
                _rampaAnterior = LeerRampa();
                ReiniciarPasadas();
                LutR = Identidad(); LutG = Identidad(); LutB = Identidad();
                SesionActiva = true;
                return AplicarLutActual();
            }
        }

        // Anula la sesión sin una calibración que valga (caducada, cancelada, sin datos
        // y demás): vuelve a la rampa de antes y, si no puede, deja identidad.
        public static bool AbortarSesion()
        {
            lock (Bloqueo)
            {
                if (!SesionActiva) return true;
                bool ok = false;
                ushort[][] ant = _rampaAnterior;
                if (ant != null && EscribirRampa(ant[0], ant[1], ant[2]))
                {
                    // LutR/G/B are rebuilt from the restored ramp, so a later AplicarLutActual
                    // rewrites the same curve instead of identity.
                    LutR = DesdeRampa(ant[0]); LutG = DesdeRampa(ant[1]); LutB = DesdeRampa(ant[2]);
                    ok = true;
                }
                if (!ok)
                {
                    LutR = Identidad(); LutG = Identidad(); LutB = Identidad();
                    ok = EscribirLut(LutR, LutG, LutB);
                }
                // This runs only after the ramp is written, because OlvidarSesion discards
                // _rampaAnterior.
                OlvidarSesion();
                return ok;
            }
        }

        // Cierre normal: la última corrección se deja puesta en la rampa, sin tocar nada.
        public static void CerrarSesion()
        {
            lock (Bloqueo) { OlvidarSesion(); }
        }

        // ====================================================================
        //  /calibrationResult: una pasada, traducida a la LUT
        //
        //  Todo lo que decide vive en ModeloCalibracion: evaluar las pasadas, ajustar, o pedir
        //  una pasada más. Esto solo convierte ese informe en la LUT y embala la respuesta.
        // ====================================================================

        internal class Resultado
        {
            public string Estado = "datos_invalidos";
            public double Dev = -1;
            public double Atenuacion;          // 0..1, 1 = la corrección entera
            public double DosSigma;            // dos sigmas del gris medio (diagnóstico, no decide)
            public string Motivo = "";
            public string Mensaje = "";
            public bool Nativo;                // la pasada se midió sobre la gama nativa (la primera)
            public bool Seguir;                // pide pasada más
            public int Pasada;                 // cuántas llevan leídas, la actual incluida
            public int Final;                  // cuál se fija: 1..Pasada (0 si no queda ninguna que valga)
            public string Detalle = "";        // qué dio cada medición: va a los registros
        }

        // Lo que la sesión aparca hasta el final. Se guarda en la pasada, no en campos, para que
        // ElegirFinal y FijarMejorMedida puedan volver a cualquiera de ellas.
        internal sealed class Extras
        {
            public double[][] Se;              // [canal][i], 0..1
            public double[][] W;               // [3][b]
            public double[][] SeW;             // [3][b]
            public double[] TW;                // [b]
            public double[] TG;                // [n]
        }

        // Los matices opcionales de la pasada: si algo no viene o no cuadra, se ignora y el
        // ajuste sigue sin él.
        private static void PonerExtras(ModeloCalibracion.Pasada p, Extras extras, int n)
        {
            if (extras == null) return;
            if (Trio(extras.Se, n, n, false)) p.Se = extras.Se;
            // Weight tables must be strictly positive and have 2 to 64 entries per channel. Later
            // extras are kept only if these are.
            if (!Trio(extras.W, 2, 64, true)) return;        // de 2 a 64 entradas por canal
            int b = extras.W[0].Length;
            if (extras.W[1].Length != b || extras.W[2].Length != b) return;
            p.W = extras.W;
            if (Trio(extras.SeW, b, b, false)) p.SeW = extras.SeW;
            if (!Valido(extras.TW, b, b, false)) return;
            // TW must not decrease. Otherwise TW and TG are both dropped, while W and SeW are
            // kept.
            for (int i = 1; i < b; i++) if (extras.TW[i] < extras.TW[i - 1]) return;
            if (!Valido(extras.TG, n, n, false)) return;
            p.TW = extras.TW;
            p.TG = extras.TG;
        }

        private static bool Trio(double[][] a, int min, int max, bool positivo)
        {
            return a != null && a.Length == 3 && Valido(a[0], min, max, positivo)
                && Valido(a[1], min, max, positivo) && Valido(a[2], min, max, positivo);
        }

        private static bool Valido(double[] a, int min, int max, bool positivo)
        {
            if (a == null || a.Length < min || a.Length > max) return false;
            foreach (double v in a)
                if (double.IsNaN(v) || double.IsInfinity(v) || v < 0 || (positivo && v <= 0)) return false;
            return true;
        }

        // Rechazo del barrido: NaN, poco rango, no ascendente o los puntos clave fuera de su
        // sitio.
        private static string ValidarCanal(string canal, double[] m, int n)
        {
            for (int L = 0; L < n; L++)
                if (double.IsNaN(m[L]) || double.IsInfinity(m[L]) || m[L] < 0)
                    return "Canal " + canal + ": medición no válida en el gris " + Nivel(L, n) + ".";

            double negro = m[0], blanco = m[n - 1];
            // White must be at least 8 times black. The 1e-4 floor keeps a zero black from
            // dividing by zero; a zero black then needs white ≥ 0.0008.
            if (blanco / Math.Max(negro, 1e-4) < 8.0)
                return "Canal " + canal + ": muy poco contraste entre blanco y negro " +
                       "(el celular no ve bien el monitor o hay mucha luz o reflejos).";
            double rango = blanco - negro;

            // Se tolera una bajada de hasta el 2 % del rango; más, descarta.
            for (int L = 1; L < n; L++)
            {
                // Small dips are tolerated as noise. Example: with a range of 0.5, a drop of up to
                // 0.01 between neighbouring levels passes.
                if (m[L] < m[L - 1] - 0.02 * rango)
                    return "Canal " + canal + ": la medición baja al subir al gris " +
                           Nivel(L, n) + " (se movió el celular o cambió la luz).";
            }

            // IndiceNivel maps a grey to the nearest sweep index. Example: with n = 17, grey 64
            // gives 64/255·16 = 4.02, so index 4, and grey 128 gives 8.03, so index 8. The ratios
            // are measured relative to black so that ambient light cancels out.
            double r64 = (m[IndiceNivel(64, n)] - negro) / rango;
            double r128 = (m[IndiceNivel(128, n)] - negro) / rango;
            // Shadows above 20 % of the range or a mid-grey outside 8–45 % of it are treated as a
            // bad capture, not as display behaviour.
            if (r64 >= 0.20)
                return "Canal " + canal + ": los grises oscuros salen demasiado claros " +
                       "(la cámara se saturó o hay reflejos).";
            if (r128 < 0.08 || r128 > 0.45)
                return "Canal " + canal + ": el gris medio no es plausible (" + r128.ToString("0.00", CultureInfo.InvariantCulture) +
                       " del blanco); repite la medición sin mover el celular.";
            return null;
        }

        // Busca por bisección el mayor recorte de la corrección que Windows acepta. Si no se
        // puede escribir nada, vuelve a escribir la LUT actual y cuenta 0.
        private static double AplicarConRespaldo(double[][] lut, out double dAcept, out double dPide)
        {
            dPide = ModeloCalibracion.MaxDif(lut, ModeloCalibracion.Identidad3());
            dAcept = dPide;
            if (EscribirLut(lut[0], lut[1], lut[2]))
            {
                Poner(lut);
                return 1.0;
            }
            // This is a bisection over the clip half-width D, from 0 (nothing changed) to dPide
            // (the full correction). Eight rounds narrow the accepted bound to within dPide/256.
            // Example: dPide = 0.08 ends within about 0.0003 of the largest D Windows accepts.
            double bueno = 0.0, malo = dPide;
            double[][] mejor = null;
            for (int it = 0; it < 8; it++)
            {
                double prueba = (bueno + malo) / 2.0;
                double[][] rec = RecortarLut(lut, prueba);
                if (EscribirLut(rec[0], rec[1], rec[2])) { bueno = prueba; mejor = rec; }
                else malo = prueba;
            }
            // The last probe may have been a refused one, so the best accepted table is written
            // again to make sure the screen actually holds it before LutR/G/B are updated.
            if (mejor == null || !EscribirLut(mejor[0], mejor[1], mejor[2]))
            {
                // If no clipped table is accepted, the screen goes back to the LUT the pass was
                // measured under and 0 is reported, so the caller knows nothing new is pending.
                dAcept = 0.0;
                AplicarLutActual();
                return 0.0;
            }
            dAcept = bueno;
            Poner(mejor);
            // The result is a fraction of the requested size. Example: dPide = 0.08 and bueno =
            // 0.04 give 0.5. A zero request counts as full.
            return dPide > 0 ? bueno / dPide : 1.0;
        }

        // Recorta la corrección a ±D en cada nivel y canal.
        private static double[][] RecortarLut(double[][] lut, double D)
        {
            double[][] r = new double[3][];
            for (int c = 0; c < 3; c++)
            {
                r[c] = new double[256];
                for (int i = 0; i < 256; i++)
                {
                    double ident = i / 255.0;
                    // Each channel's offset from identity is clipped to ±D. Example: with D = 0.02
                    // at i = 128 (0.502), a request of 0.55 becomes 0.522.
                    r[c][i] = ident + Math.Max(-D, Math.Min(D, lut[c][i] - ident));
                }
            }
            return r;
        }

        // Fija la pasada k en la LUT y en la sesión; ya no queda nada pendiente de medir.
        private static bool Fijar(int k)
        {
            ModeloCalibracion.Pasada p = _pasadas[k];
            if (!EscribirLut(p.Lut[0], p.Lut[1], p.Lut[2])) { AplicarLutActual(); return false; }
            Poner(p.Lut);
            _objetivo = ModeloCalibracion.Copia(p.Objetivo);
            _atenuacion = p.Atenuacion;
            _pendiente = false;
            return true;
        }

        private static void Poner(double[][] lut)
        {
            // Copies keep LutR/G/B from sharing arrays with a stored pass or with the model's
            // output.
            LutR = (double[])lut[0].Clone(); LutG = (double[])lut[1].Clone(); LutB = (double[])lut[2].Clone();
        }

        // Los n primeros valores del barrido.
        private static double[] Primeros(double[] a, int n)
        {
            double[] r = new double[n];
            Array.Copy(a, r, n);
            return r;
        }

        // ====================================================================
        //  Pantalla: construir desde el barrido (/calibrationResult)
        // ====================================================================

        // Registra la pasada medida, la evalúa con todas las anteriores y, o aplica la corrección
        // para la pasada siguiente, o fija la pasada final.
        public static Resultado ConstruirDesdeBarrido(int n, double[] mr, double[] mg, double[] mb, bool conHoja, Extras extras = null)
        {
            Resultado res = new Resultado();
            lock (Bloqueo)
            {
                if (!SesionActiva)
                {
                    res.Estado = "sin_sesion";
                    res.Motivo = "No hay una calibración en curso en el PC (se canceló o se cerró).";
                    return res;
                }
                if (n < 5 || n > 33 || mr == null || mg == null || mb == null
                    || mr.Length < n || mg.Length < n || mb.Length < n)
                {
                    res.Motivo = "Barrido incompleto.";
                    return res;
                }
                // Every pass must use the same level count, so that ModeloCalibracion can compare
                // passes level by level.
                if (_pasadas.Count > 0 && _niveles != n)
                {
                    res.Motivo = "El barrido no tiene los mismos niveles que el primero.";
                    return res;
                }
                // After TopePasadas passes, further sweeps are refused and the list is left
                // unchanged.
                if (_pasadas.Count >= TopePasadas)
                {
                    res.Motivo = "Ya se midieron todas las pasadas de esta calibración.";
                    return res;
                }
                string error = ValidarCanal("rojo", mr, n) ?? ValidarCanal("verde", mg, n) ?? ValidarCanal("azul", mb, n);
                if (error != null)
                {
                    res.Motivo = error;
                    return res;
                }

                ModeloCalibracion.Pasada pasada = new ModeloCalibracion.Pasada();
                // The pass records the LUT that was on screen while it was measured, together with
                // the target and attenuation that produced it. This is what lets Fijar return to
                // it later.
                pasada.Lut = new[] { (double[])LutR.Clone(), (double[])LutG.Clone(), (double[])LutB.Clone() };
                pasada.Objetivo = _objetivo != null ? ModeloCalibracion.Copia(_objetivo) : ModeloCalibracion.Identidad3();
                pasada.Atenuacion = _atenuacion;
                pasada.M = new[] { Primeros(mr, n), Primeros(mg, n), Primeros(mb, n) };
                pasada.Hoja = conHoja;
                PonerExtras(pasada, extras, n);
                _pasadas.Add(pasada);

                ModeloCalibracion.Evaluacion ev;
                try
                {
                    ev = ModeloCalibracion.Evaluar(_pasadas, n);
                }
                catch (Exception e)
                {
                    // The pass is taken off again so _pasadas only ever holds passes that
                    // evaluated. _niveles and _pendiente are left as they were before this call.
                    _pasadas.RemoveAt(_pasadas.Count - 1);
                    res.Motivo = "No se pudo analizar la medición (" + e.GetType().Name + ": " + e.Message + ").";
                    return res;
                }

                // _niveles is set only after a successful evaluation, so a rejected first sweep does not
                // fix the level count for the session.
                _niveles = n;
                _pendiente = false;
                res.Pasada = _pasadas.Count;
                res.Nativo = _pasadas.Count == 1;
                res.Dev = ev.Dev;
                res.DosSigma = ev.DosSigma;
                res.Mensaje = ev.Mensaje;
                res.Detalle = ev.Detalle;

                if (ev.Seguir)
                {
                    double atenuacion = AplicarConRespaldo(ev.Lut, out double dAcept, out double dPide);
                    if (atenuacion > 0)
                    {
                        _objetivo = ModeloCalibracion.Copia(ev.Lut);
                        _atenuacion = atenuacion;
                        _pendiente = true;
                        res.Seguir = true;
                        res.Atenuacion = atenuacion;
                        // Anything at 0.999 or above is reported as the full correction. This
                        // absorbs the rounding left over from the bisection ratio.
                        res.Estado = atenuacion >= 0.999 ? "aplicada" : "atenuada";
                        if (atenuacion < 0.999)
                            res.Motivo = "Windows solo aceptó la corrección recortada a ±" + A255(dAcept) +
                                         "/255 (pedía ±" + A255(dPide) + "/255).";
                        return res;
                    }

                    // Windows no aceptó nada: se vuelve a la mejor pasada medida.
                    int mejor = ModeloCalibracion.ElegirFinal(_pasadas);
                    bool fijada = Fijar(mejor);
                    // When Fijar fails, it rewrites LutR/G/B. Those still hold the table the last
                    // pass was measured under, because the refused correction never reached Poner,
                    // so the last pass is the one left in place.
                    if (!fijada) mejor = _pasadas.Count - 1;
                    res.Final = mejor + 1;
                    // This reports the attenuation of the pass that is actually on screen, which
                    // may be below 1 if it was clipped when applied.
                    res.Atenuacion = _pasadas[mejor].Atenuacion;
                    res.Estado = "rechazada";
                    res.Motivo = fijada
                        ? "Windows no aceptó la corrección nueva ni recortada; se dejó la mejor medida (pasada " + (mejor + 1) + ")."
                        : "Windows no aceptó la corrección nueva ni recortada, ni volver a la mejor medida; se dejó la de la última pasada (" + (mejor + 1) + ").";
                    return res;
                }

                int final = ev.Final;
                // If the chosen pass is already the last one, a failed Fijar still leaves its
                // table on screen, so no fallback message is needed.
                if (!Fijar(final) && final != _pasadas.Count - 1)
                {
                    res.Mensaje = "Windows no aceptó volver a la corrección de la pasada " + (final + 1) +
                                  ", que era la mejor medida; se dejó la de la última pasada (" + _pasadas.Count +
                                  "), que también está medida.";
                    final = _pasadas.Count - 1;
                }
                ModeloCalibracion.Pasada elegida = _pasadas[final];
                res.Final = final + 1;
                res.Atenuacion = elegida.Atenuacion;
                res.Estado = elegida.Atenuacion >= 0.999 ? "aplicada" : "atenuada";
                if (elegida.Atenuacion < 0.999)
                {
                    double[][] id = ModeloCalibracion.Identidad3();
                    // This compares what the screen got with what the model asked for, both
                    // measured as the largest deviation from identity.
                    res.Motivo = "Windows solo aceptó la corrección recortada a ±" + A255(ModeloCalibracion.MaxDif(elegida.Lut, id)) +
                                 "/255 (el modelo pedía ±" + A255(ModeloCalibracion.MaxDif(elegida.Objetivo, id)) + "/255).";
                }
                return res;
            }
        }

        // Si la última corrección aplicada no llegó a medirse, fija la mejor pasada medida y
        // devuelve qué se hizo; si no hay nada pendiente, devuelve "".
        public static string FijarMejorMedida()
        {
            lock (Bloqueo)
            {
                // An empty string means nothing was done: there is no session, every applied
                // correction was measured, or there are no passes to choose from.
                if (!SesionActiva || !_pendiente || _pasadas.Count == 0) return "";
                int ganadora = ModeloCalibracion.ElegirFinal(_pasadas);
                // Si la pantalla no aceptó volver, queda puesta la última corrección aplicada.
                return Fijar(ganadora)
                    ? "la última corrección no llegó a medirse: se guardó la mejor medida (pasada " + (ganadora + 1) + ")"
                    : "la última corrección no llegó a medirse y Windows no aceptó volver a la mejor medida (pasada " + (ganadora + 1) + "): se guardó la última aplicada";
            }
        }

        // Una diferencia en 0..1 expresada en pasos de 1/255, con un decimal.
        private static string A255(double d)
        {
            return (d * 255.0).ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}
