/*
 * Builds an ICC v2.4 monitor profile in memory with fixed primaries, a gamma 2.2 curve per channel
 * and the calibration LUT in a vcgt tag, then installs it through mscms. Instalar writes the bytes
 * to a temporary file, installs it, enables per-user profiles for the primary monitor, associates
 * the profile and makes it the default, all in the current-user scope. Only after that does it
 * remove the other prefixed files from the color folder. Everywhere the bare file name serves as
 * the profile name. Quitar removes every prefixed file, with no exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VelmeRa
{
    /// <summary>
    /// Guarda la calibración en un perfil ICC v2 de monitor, con la LUT en una etiqueta vcgt
    /// (Windows la carga en la rampa de gama al iniciar sesión), lo instala en el sistema de
    /// color de Windows (mscms) y lo deja como predeterminado del monitor principal.
    /// Quitar elimina todos los perfiles de calibración de VelmeRa.
    /// </summary>
    internal static class PerfilColorIcc
    {
        // Así empiezan los archivos de VelmeRa en la carpeta de color; por esto se reconocen.
        private const string Prefijo = "VelmeRa_Calibracion_";

        /// <summary>
        /// Every association, disassociation and default below uses this scope, matching the
        /// per-user profiles that Instalar switches on for the monitor.
        /// </summary>
        private const int AmbitoUsuario = 1;            // WCS_PROFILE_MANAGEMENT_SCOPE_CURRENT_USER
        private const int CptIcc = 0;                   // COLORPROFILETYPE.CPT_ICC
        private const int CpstNinguno = 4;              // COLORPROFILESUBTYPE.CPST_NONE
        private const uint ClaseMonitor = 0x6D6E7472;   // CLASS_MONITOR, 'mntr'
        /// <summary>
        /// Tested against the adapter's StateFlags in MonitorPrincipal to find the adapter of the
        /// primary desktop.
        /// </summary>
        private const int PrimarioDelEscritorio = 0x4;  // DISPLAY_DEVICE_PRIMARY_DEVICE

        /// <summary>
        /// The strings are fixed inline UTF-16 arrays, so the marshaled size is constant; cb must
        /// hold that size before each EnumDisplayDevicesW call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevicesW(string lpDevice, int iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, int dwFlags);

        [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetColorDirectoryW(string pMachineName, StringBuilder pBuffer, ref uint pdwSize);

        [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InstallColorProfileW(string pMachineName, string pProfileName);

        [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool UninstallColorProfileW(string pMachineName, string pProfileName, bool bDelete);

        [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WcsSetUsePerUserProfiles(string pDeviceName, uint dwDeviceClass, bool usePerUserProfiles);

        [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WcsAssociateColorProfileWithDevice(int scope, string pProfileName, string pDeviceName);

        [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WcsDisassociateColorProfileFromDevice(int scope, string pProfileName, string pDeviceName);

        [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WcsSetDefaultColorProfile(int scope, string pDeviceName, int cpt, int cpst, uint dwProfileID, string pProfileName);

        /// <summary>
        /// Crea el perfil con la LUT (valores 0..1, 256 por canal), lo instala, lo hace
        /// predeterminado del monitor principal y quita los perfiles anteriores de VelmeRa.
        /// </summary>
        public static bool Instalar(double[] r, double[] g, double[] b, out string detalle)
        {
            // Declared outside the try so the finally can delete the temporary file on every exit
            // path.
            string temporal = null;
            try
            {
                DateTime ahora = DateTime.Now;
                // The name is the readable text of the desc tag, while the file name below is what
                // the Wcs calls use to identify the profile.
                string nombre = "VelmeRa calibración " + ahora.ToString("yyyy-MM-dd HH.mm");
                // Con milisegundos, dos calibraciones seguidas nunca comparten archivo.
                string archivo = Prefijo + ahora.ToString("yyyyMMdd_HHmmssfff") + ".icm";

                // On failure CarpetaColor has already filled detalle, so returning false keeps its
                // message.
                string carpeta = CarpetaColor(out detalle);
                if (carpeta == null) return false;
                string monitor = MonitorPrincipal();
                if (monitor == null) { detalle = "no se encontró el monitor principal"; return false; }

                temporal = Path.Combine(Path.GetTempPath(), archivo);
                // The installed copy lives in the color folder under the same file name, which is
                // why the rollback and the cleanup address it there.
                File.WriteAllBytes(temporal, Construir(nombre, r, g, b, ahora.ToUniversalTime()));
                if (!InstallColorProfileW(null, temporal))
                {
                    detalle = "Windows no instaló el perfil (error " + Marshal.GetLastWin32Error() + ")";
                    return false;
                }
                // Its result is ignored; if it fails, the association below still reports its own
                // error.
                WcsSetUsePerUserProfiles(monitor, ClaseMonitor, true);
                // With the short-circuit, the default is set only if the association succeeded,
                // and the error read next belongs to whichever call failed.
                if (!WcsAssociateColorProfileWithDevice(AmbitoUsuario, archivo, monitor)
                    || !WcsSetDefaultColorProfile(AmbitoUsuario, monitor, CptIcc, CpstNinguno, 0, archivo))
                {
                    // The error code is captured before the rollback calls, which could overwrite
                    // the last Win32 error.
                    detalle = "no se pudo asignar el perfil al monitor (error " + Marshal.GetLastWin32Error() + ")";
                    // Rollback: the new profile is detached and uninstalled with its file deleted,
                    // so a failed assignment leaves nothing behind; the results of these calls are
                    // ignored.
                    WcsDisassociateColorProfileFromDevice(AmbitoUsuario, archivo, monitor);
                    UninstallColorProfileW(null, Path.Combine(carpeta, archivo), true);
                    return false;
                }
                string error;
                // Old profiles are removed only once the new one is the default, excluding the new
                // file by name. Removal failures do not make the method fail; they are appended to
                // detalle.
                QuitarDeCarpeta(carpeta, monitor, archivo, out error);
                detalle = "perfil «" + nombre + "» (" + archivo + ") predeterminado del monitor"
                    + (error.Length > 0 ? "; " + error : "");
                return true;
            }
            catch (Exception ex)
            {
                detalle = MainForm.DescribirExcepcion(ex, 300);
                return false;
            }
            finally
            {
                // Delete errors are swallowed so they cannot replace the result or the message
                // already set.
                try { if (temporal != null) File.Delete(temporal); } catch { }
            }
        }

        /// <summary>Quita del monitor y del sistema todos los perfiles de VelmeRa; devuelve cuántos.</summary>
        public static int Quitar(out string error)
        {
            try
            {
                string carpeta = CarpetaColor(out error);
                if (carpeta == null) return 0;
                // A null exception name removes every prefixed file. If no primary monitor is
                // found, the files are still uninstalled without detaching them.
                return QuitarDeCarpeta(carpeta, MonitorPrincipal(), null, out error);
            }
            catch (Exception ex)
            {
                error = MainForm.DescribirExcepcion(ex, 300);
                return 0;
            }
        }

        // Desasocia y desinstala (borrando el archivo) los perfiles de VelmeRa salvo «excepto».
        private static int QuitarDeCarpeta(string carpeta, string monitor, string excepto, out string error)
        {
            // Counts only the successful uninstalls; failures are collected by name with their
            // error code.
            int quitados = 0;
            List<string> fallos = new List<string>();
            foreach (string ruta in Directory.GetFiles(carpeta, Prefijo + "*.icm"))
            {
                string archivo = Path.GetFileName(ruta);
                // Compared against the bare file name, not the full path.
                if (archivo == excepto) continue;
                // Si no estaba asociado, falla y no importa.
                if (monitor != null) WcsDisassociateColorProfileFromDevice(AmbitoUsuario, archivo, monitor);
                // With bDelete true, the file is also deleted from the color folder.
                if (UninstallColorProfileW(null, ruta, true)) quitados++;
                else fallos.Add(archivo + " (error " + Marshal.GetLastWin32Error() + ")");
            }
            // Empty when nothing failed, which is what Instalar checks with error.Length.
            error = fallos.Count == 0 ? "" : "no se pudo quitar el perfil " + string.Join(", ", fallos);
            return quitados;
        }

        private static string CarpetaColor(out string error)
        {
            // The size goes in bytes: 520 bytes are 260 UTF-16 characters, the capacity of the
            // buffer.
            uint tam = 520;
            StringBuilder sb = new StringBuilder(260);
            if (!GetColorDirectoryW(null, sb, ref tam))
            {
                error = "no se encontró la carpeta de color de Windows (error " + Marshal.GetLastWin32Error() + ")";
                return null;
            }
            error = "";
            return sb.ToString();
        }

        // El DeviceID del monitor del adaptador principal: el nombre que WCS usa para el monitor.
        private static string MonitorPrincipal()
        {
            DISPLAY_DEVICE adaptador = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
            // The loop ends when EnumDisplayDevicesW returns false, meaning there are no more
            // adapters.
            for (int i = 0; EnumDisplayDevicesW(null, i, ref adaptador, 0); i++)
            {
                if ((adaptador.StateFlags & PrimarioDelEscritorio) == 0) continue;
                DISPLAY_DEVICE monitor = new DISPLAY_DEVICE { cb = adaptador.cb };
                // Passing the adapter's name enumerates its monitors; index 0 takes the first. If
                // it has none, the result is null.
                return EnumDisplayDevicesW(adaptador.DeviceName, 0, ref monitor, 0) ? monitor.DeviceID : null;
            }
            return null;
        }

        // ====================================================================
        // El perfil ICC v2.4: cabecera de 128 bytes, tabla de etiquetas y etiquetas
        // alineadas a 4 bytes, todo en big-endian.
        // ====================================================================

        private static byte[] Construir(string nombre, double[] r, double[] g, double[] b, DateTime fechaUtc)
        {
            // Primarios de sRGB adaptados a D50 (Bradford); el blanco es el D65 del monitor.
            List<KeyValuePair<string, byte[]>> etiquetas = new List<KeyValuePair<string, byte[]>>
            {
                new KeyValuePair<string, byte[]>("desc", Descripcion(nombre)),
                new KeyValuePair<string, byte[]>("cprt", Texto("Generado por VelmeRa")),
                new KeyValuePair<string, byte[]>("wtpt", Xyz(0.9505, 1.0, 1.0891)),
                new KeyValuePair<string, byte[]>("rXYZ", Xyz(0.4361, 0.2225, 0.0139)),
                new KeyValuePair<string, byte[]>("gXYZ", Xyz(0.3851, 0.7169, 0.0971)),
                new KeyValuePair<string, byte[]>("bXYZ", Xyz(0.1431, 0.0606, 0.7141)),
                new KeyValuePair<string, byte[]>("rTRC", Gamma22()),
                new KeyValuePair<string, byte[]>("gTRC", Gamma22()),
                new KeyValuePair<string, byte[]>("bTRC", Gamma22()),
                new KeyValuePair<string, byte[]>("vcgt", Vcgt(r, g, b)),
            };

            // The first tag starts after the 128-byte header, the 4-byte count and 12 bytes per
            // entry (signature, offset, size): with 10 tags, 128 + 4 + 120 = 252, a multiple of 4.
            int desplazamiento = 128 + 4 + 12 * etiquetas.Count;
            MemoryStream tabla = new MemoryStream();
            MemoryStream datos = new MemoryStream();
            U32(tabla, (uint)etiquetas.Count);
            foreach (KeyValuePair<string, byte[]> e in etiquetas)
            {
                Firma(tabla, e.Key);
                // The offset is taken before writing the tag, and the padding that follows makes
                // the next one start at a multiple of 4; the recorded size is the unpadded one.
                U32(tabla, (uint)(desplazamiento + datos.Length));
                U32(tabla, (uint)e.Value.Length);
                datos.Write(e.Value, 0, e.Value.Length);
                while (datos.Length % 4 != 0) datos.WriteByte(0);
            }

            MemoryStream perfil = new MemoryStream();
            // The total size counts the padding of the last tag too.
            U32(perfil, (uint)(desplazamiento + datos.Length));
            U32(perfil, 0);                 // CMM preferido: ninguno
            U32(perfil, 0x02400000);        // versión 2.4
            Firma(perfil, "mntr");
            Firma(perfil, "RGB ");
            Firma(perfil, "XYZ ");
            // Six 16-bit fields, 12 bytes: the header reaches 36 bytes here.
            foreach (int v in new[] { fechaUtc.Year, fechaUtc.Month, fechaUtc.Day, fechaUtc.Hour, fechaUtc.Minute, fechaUtc.Second })
                U16(perfil, (ushort)v);
            Firma(perfil, "acsp");
            Firma(perfil, "MSFT");
            perfil.Write(new byte[20], 0, 20);  // banderas, fabricante, modelo, atributos
            U32(perfil, 0);                 // intento perceptual
            S15F16(perfil, 0.9642); S15F16(perfil, 1.0); S15F16(perfil, 0.8249);  // iluminante D50
            // 4·6 + 12 + 4 + 4 + 20 + 4 + 12 + 48 adds up to exactly the 128 bytes of the header,
            // so the tag table starts where the offsets expect it.
            perfil.Write(new byte[48], 0, 48);  // creador y reservado
            tabla.WriteTo(perfil);
            datos.WriteTo(perfil);
            return perfil.ToArray();
        }

        // textDescriptionType: ASCII, Unicode (UTF-16BE) y ScriptCode vacío.
        private static byte[] Descripcion(string nombre)
        {
            MemoryStream m = new MemoryStream();
            Firma(m, "desc");
            U32(m, 0);
            // ASCII cannot encode 'ó', so it is swapped for 'o'; the count includes the
            // terminating null.
            byte[] ascii = Encoding.ASCII.GetBytes(nombre.Replace('ó', 'o') + "\0");
            U32(m, (uint)ascii.Length);
            m.Write(ascii, 0, ascii.Length);
            byte[] unicode = Encoding.BigEndianUnicode.GetBytes(nombre + "\0");
            // Language code 0, then the count in UTF-16 characters including the null, not in
            // bytes.
            U32(m, 0);
            U32(m, (uint)(nombre.Length + 1));
            m.Write(unicode, 0, unicode.Length);
            // ScriptCode: 2 bytes of code, 1 byte of count and 67 fixed bytes, all zero.
            m.Write(new byte[3 + 67], 0, 70);
            return m.ToArray();
        }

        /// <summary>
        /// textType: signature, 4 reserved bytes and ASCII text terminated by a null.
        /// </summary>
        private static byte[] Texto(string texto)
        {
            MemoryStream m = new MemoryStream();
            Firma(m, "text");
            U32(m, 0);
            byte[] t = Encoding.ASCII.GetBytes(texto + "\0");
            m.Write(t, 0, t.Length);
            return m.ToArray();
        }

        /// <summary>
        /// XYZType: signature, reserved bytes and three s15Fixed16 values.
        /// </summary>
        private static byte[] Xyz(double x, double y, double z)
        {
            MemoryStream m = new MemoryStream();
            Firma(m, "XYZ ");
            U32(m, 0);
            S15F16(m, x); S15F16(m, y); S15F16(m, z);
            return m.ToArray();
        }

        // curveType con un solo valor: gamma 2.2 en u8Fixed8.
        private static byte[] Gamma22()
        {
            MemoryStream m = new MemoryStream();
            Firma(m, "curv");
            U32(m, 0);
            U32(m, 1);
            // 2.2 · 256 = 563.2, rounded to 563 (0x0233): 2 in the high byte, 0.2 in the low one.
            U16(m, (ushort)Math.Round(2.2 * 256));
            return m.ToArray();
        }

        // vcgt de Apple en forma de tabla: 3 canales de 256 entradas de 2 bytes.
        private static byte[] Vcgt(double[] r, double[] g, double[] b)
        {
            MemoryStream m = new MemoryStream();
            Firma(m, "vcgt");
            U32(m, 0);
            // Then 3 channels, 256 entries and 2 bytes per entry: 18 bytes of header plus 1536 of
            // data, which Construir pads to 1556.
            U32(m, 0);          // tipo 0: tabla
            U16(m, 3);
            U16(m, 256);
            U16(m, 2);
            foreach (double[] canal in new[] { r, g, b })
            {
                for (int i = 0; i < 256; i++)
                {
                    // Maps 0..1 to 0..65535 with clamping and NaN as 0; for example 0.5 gives
                    // 32767.5, which Math.Round rounds to even, 32768.
                    double v = Math.Round(canal[i] * 65535.0);
                    U16(m, (ushort)(double.IsNaN(v) || v < 0 ? 0 : v > 65535 ? 65535 : v));
                }
            }
            return m.ToArray();
        }

        private static void U32(Stream s, uint v)
        {
            // Big-endian, as the whole profile is: most significant byte first.
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static void U16(Stream s, ushort v)
        {
            s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static void S15F16(Stream s, double v)
        {
            // For example, 0.9642 · 65536 = 63189.8, which rounds to 63190 (0x0000F6D6); going
            // through int, negatives come out in two's complement.
            U32(s, (uint)(int)Math.Round(v * 65536.0));
        }

        private static void Firma(Stream s, string firma)
        {
            // Writes exactly 4 bytes, so signatures with fewer letters carry spaces, as in "RGB ".
            s.Write(Encoding.ASCII.GetBytes(firma), 0, 4);
        }
    }
}
