using System;
using System.IO;
using System.Runtime.InteropServices;

namespace VelmeRa
{
    /// <summary>Modo de color del monitor principal. Acm = gestión automática del color de
    /// Windows sin HDR.</summary>
    internal enum ModoColor { Sdr, Hdr, Acm }

    /// <summary>
    /// HDR y gestión automática del color del monitor principal (el que está en el origen del
    /// escritorio), por la API DisplayConfig de user32: leerlos, apagarlos para calibrar y volver
    /// a encenderlos. En Windows 11 24H2 o posterior usa ADVANCED_COLOR_INFO_2 y SET_HDR_STATE /
    /// SET_WCG_STATE; antes, ADVANCED_COLOR_INFO y SET_ADVANCED_COLOR_STATE.
    /// </summary>
    internal static class DetectorHdr
    {
        /// <summary>Lo que se apagó en esta ejecución y sigue apagado.</summary>
        internal sealed class Apagado
        {
            public bool Alguno;
            public bool Hdr;
            public bool Acm;
        }

        // Registro de lo que se dejó apagado, para que «Restablecer colores» lo encienda aunque
        // sea en otra ejecución: una línea "hdr" y/o "acm".
        internal static string RutaRegistro = Path.Combine(MainForm.RutaDatos, "ModoColorApagado.txt");

        private const uint QDC_ONLY_ACTIVE_PATHS = 2;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const uint GET_ADVANCED_COLOR_INFO = 9, SET_ADVANCED_COLOR_STATE = 10;
        private const uint GET_ADVANCED_COLOR_INFO_2 = 15, SET_HDR_STATE = 16, SET_WCG_STATE = 17;

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint Bajo;
            public int Alto;
        }

        // DISPLAYCONFIG_PATH_INFO (72 bytes).
        [StructLayout(LayoutKind.Sequential)]
        private struct PATH_INFO
        {
            public LUID OrigenAdaptador;
            public uint OrigenId, OrigenModo, OrigenEstado;
            public LUID DestinoAdaptador;
            public uint DestinoId, DestinoModo, Tecnologia, Rotacion, Escala, FrecNum, FrecDen, Barrido;
            public int Disponible;
            public uint DestinoEstado, Banderas;
        }

        // DISPLAYCONFIG_MODE_INFO (64 bytes); de un modo de origen solo interesa su posición.
        [StructLayout(LayoutKind.Explicit, Size = 64)]
        private struct MODE_INFO
        {
            [FieldOffset(0)] public uint Tipo;     // 1 = origen
            [FieldOffset(28)] public int X;
            [FieldOffset(32)] public int Y;
        }

        // DISPLAYCONFIG_DEVICE_INFO_HEADER seguido de los campos de GET_ADVANCED_COLOR_INFO(_2)
        // o del valor de un SET_*_STATE; Tam dice cuántos bytes cuentan.
        [StructLayout(LayoutKind.Sequential)]
        private struct INFO_COLOR
        {
            public uint Tipo, Tam;
            public LUID Adaptador;
            public uint Id;
            public uint Valor, Codificacion, Bits, ModoActivo;
        }

        [DllImport("user32.dll")]
        private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numRutas, out uint numModos);

        [DllImport("user32.dll")]
        private static extern int QueryDisplayConfig(uint flags, ref uint numRutas, [Out] PATH_INFO[] rutas,
            ref uint numModos, [Out] MODE_INFO[] modos, IntPtr topologia);

        [DllImport("user32.dll")]
        private static extern int DisplayConfigGetDeviceInfo(ref INFO_COLOR info);

        [DllImport("user32.dll")]
        private static extern int DisplayConfigSetDeviceInfo(ref INFO_COLOR info);

        // Lo encendido en el monitor principal y por qué vía se leyó.
        private sealed class Estado
        {
            public LUID Adaptador;
            public uint Id;
            public bool Nueva;          // ADVANCED_COLOR_INFO_2 (Windows 11 24H2 o posterior)
            public bool Hdr, Acm;
            public string Detalle;
        }

        // ====================================================================
        //  Lectura
        // ====================================================================

        private static Estado Leer()
        {
            PATH_INFO[] rutas = null;
            MODE_INFO[] modos = null;
            uint nr = 0, nm = 0;
            int r = ERROR_INSUFFICIENT_BUFFER;
            // La configuración puede cambiar entre las dos llamadas; entonces se vuelve a pedir.
            for (int i = 0; i < 3 && r == ERROR_INSUFFICIENT_BUFFER; i++)
            {
                r = GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out nr, out nm);
                if (r != 0) throw new InvalidOperationException("GetDisplayConfigBufferSizes respondió " + r);
                rutas = new PATH_INFO[nr];
                modos = new MODE_INFO[nm];
                r = QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref nr, rutas, ref nm, modos, IntPtr.Zero);
            }
            if (r != 0) throw new InvalidOperationException("QueryDisplayConfig respondió " + r);

            Estado e = null;
            for (int i = 0; i < nr && e == null; i++)
            {
                uint k = rutas[i].OrigenModo;
                if (k < nm && modos[k].Tipo == 1 && modos[k].X == 0 && modos[k].Y == 0)
                    e = new Estado { Adaptador = rutas[i].DestinoAdaptador, Id = rutas[i].DestinoId };
            }
            if (e == null) throw new InvalidOperationException("ningún monitor activo está en el origen del escritorio");

            INFO_COLOR c = Cabecera(e, GET_ADVANCED_COLOR_INFO_2, 36);
            if (DisplayConfigGetDeviceInfo(ref c) == 0)
            {
                // activeColorMode: 0 SDR, 1 WCG (gestión automática), 2 HDR. Con HDR, si la
                // gestión automática también está elegida (bit wideColorUserEnabled), volvería al
                // apagar solo el HDR: cuenta como encendida.
                e.Nueva = true;
                e.Hdr = c.ModoActivo == 2;
                e.Acm = c.ModoActivo == 1 || (e.Hdr && (c.Valor & 0x80) != 0);
                e.Detalle = "DisplayConfig, monitor en (0,0): modo activo " + (c.ModoActivo == 2 ? "HDR" : c.ModoActivo == 1 ? "WCG" : "SDR")
                    + ((c.Valor & 0x80) != 0 ? ", gestión automática elegida" : "");
                return e;
            }
            c = Cabecera(e, GET_ADVANCED_COLOR_INFO, 32);
            r = DisplayConfigGetDeviceInfo(ref c);
            if (r != 0) throw new InvalidOperationException("DisplayConfigGetDeviceInfo respondió " + r);
            // advancedColorEnabled (bit 1) con wideColorEnforced (bit 2) es la gestión automática
            // en un monitor SDR; sin él, HDR.
            bool activo = (c.Valor & 2) != 0, forzado = (c.Valor & 4) != 0;
            e.Hdr = activo && !forzado;
            e.Acm = activo && forzado;
            e.Detalle = "DisplayConfig (ADVANCED_COLOR_INFO), monitor en (0,0): color avanzado "
                + (activo ? (forzado ? "encendido por la gestión automática" : "encendido (HDR)") : "apagado");
            return e;
        }

        private static INFO_COLOR Cabecera(Estado e, uint tipo, uint tam)
        {
            return new INFO_COLOR { Tipo = tipo, Tam = tam, Adaptador = e.Adaptador, Id = e.Id };
        }

        public static ModoColor ModoPrincipal(out string detalle)
        {
            Estado e;
            try { e = Leer(); }
            catch (Exception ex)
            {
                // Sin lectura no hay nada que apagar: se calibra como SDR y se dice por qué.
                detalle = "no se pudo leer el modo de color: " + ex.Message;
                return ModoColor.Sdr;
            }
            detalle = e.Detalle;
            return e.Hdr ? ModoColor.Hdr : e.Acm ? ModoColor.Acm : ModoColor.Sdr;
        }

        public static string QueHayEncendido(out bool varios)
        {
            varios = false;
            try
            {
                Estado e = Leer();
                return Nombre(e.Hdr, e.Acm, out varios);
            }
            catch { return null; }
        }

        private static string Nombre(bool hdr, bool acm, out bool varios)
        {
            varios = hdr && acm;
            if (varios) return "el HDR y la gestión automática del color";
            return hdr ? "el HDR" : acm ? "la gestión automática del color" : null;
        }

        // ====================================================================
        //  Apagar y encender
        // ====================================================================

        // Enciende o apaga lo indicado; devuelve el primer error de Windows (0 si ninguno).
        private static int Cambiar(Estado e, bool hdr, bool acm, bool encender)
        {
            int error = 0;
            if (!e.Nueva)
            {
                // Antes de 24H2 hay un solo interruptor para todo el color avanzado.
                if (!hdr && !acm) return 0;
                INFO_COLOR c = Cabecera(e, SET_ADVANCED_COLOR_STATE, 24);
                c.Valor = encender ? 1u : 0u;
                return DisplayConfigSetDeviceInfo(ref c);
            }
            // Al encender, la gestión automática va antes que el HDR; al apagar, después.
            uint[] orden = encender ? new[] { SET_WCG_STATE, SET_HDR_STATE } : new[] { SET_HDR_STATE, SET_WCG_STATE };
            foreach (uint tipo in orden)
            {
                if (!(tipo == SET_HDR_STATE ? hdr : acm)) continue;
                INFO_COLOR c = Cabecera(e, tipo, 24);
                c.Valor = encender ? 1u : 0u;
                int r = DisplayConfigSetDeviceInfo(ref c);
                if (error == 0) error = r;
            }
            return error;
        }

        public static bool ApagarModoColor(Apagado apagado, out string detalle)
        {
            try
            {
                Estado e = Leer();
                if (!e.Hdr && !e.Acm) { detalle = e.Detalle; return true; }
                int r = Cambiar(e, e.Hdr, e.Acm, false);
                Estado d = Leer();
                bool hdr = e.Hdr && !d.Hdr, acm = e.Acm && !d.Acm;
                if (hdr || acm)
                {
                    apagado.Hdr |= hdr;
                    apagado.Acm |= acm;
                    apagado.Alguno = true;
                    bool antesHdr, antesAcm;
                    LeerRegistro(out antesHdr, out antesAcm);
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(RutaRegistro));
                        File.WriteAllText(RutaRegistro, (hdr || antesHdr ? "hdr\n" : "") + (acm || antesAcm ? "acm\n" : ""));
                    }
                    catch { }
                }
                detalle = d.Detalle + (r != 0 ? "; DisplayConfigSetDeviceInfo respondió " + r : "");
                return !d.Hdr && !d.Acm;
            }
            catch (Exception ex)
            {
                detalle = "DisplayConfig: " + ex.Message;
                return false;
            }
        }

        private static void LeerRegistro(out bool hdr, out bool acm)
        {
            hdr = acm = false;
            try
            {
                if (!File.Exists(RutaRegistro)) return;
                string t = File.ReadAllText(RutaRegistro);
                hdr = t.Contains("hdr");
                acm = t.Contains("acm");
            }
            catch { }
        }

        public static string RestaurarModoColor(Apagado apagado)
        {
            bool hdr, acm, varios;
            if (apagado != null) { hdr = apagado.Hdr; acm = apagado.Acm; }
            else LeerRegistro(out hdr, out acm);
            string que = Nombre(hdr, acm, out varios);
            if (que == null) return null;
            string detalle;
            try
            {
                Estado e = Leer();
                int r = Cambiar(e, hdr && !e.Hdr, acm && !e.Acm, true);
                Estado d = Leer();
                detalle = (r != 0 ? "DisplayConfigSetDeviceInfo respondió " + r + "; " : "") + d.Detalle;
                // Si Windows no lo encendió, el registro se queda para intentarlo otra vez.
                if ((hdr && !d.Hdr) || (acm && !d.Acm))
                    return "NO se pudo volver a encender " + que + " del monitor principal (" + detalle + ")";
            }
            catch (Exception ex)
            {
                return "NO se pudo volver a encender " + que + " del monitor principal (DisplayConfig: " + ex.Message + ")";
            }
            try { File.Delete(RutaRegistro); } catch { }
            if (apagado != null) apagado.Alguno = apagado.Hdr = apagado.Acm = false;
            return "Se " + (varios ? "volvieron" : "volvió") + " a encender " + que + " del monitor principal (" + detalle + ")";
        }
    }
}
