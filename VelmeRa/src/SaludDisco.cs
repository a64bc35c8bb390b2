/*
 * Holds one physical disk's identity and health readings and renders them as display text and a
 * single log line. Numeric readings use -1 for unknown, which the text members turn into "N/D".
 * TipoTexto, CapacidadTexto and EstadoTexto all feed ResumenLog.
 */
using System.Collections.Generic;
using System.Globalization;

namespace VelmeRa
{
    internal sealed class SaludDisco
    {
        public int Indice;
        public string Modelo = "";
        public string Firmware = "";
        public bool EsSsd;
        public bool EsNvme;
        public bool TipoConocido;       // el medio (HDD/SSD) se sabe de verdad
        public string Bus = "";              // interfaz: SATA, SCSI, NVMe, USB...
        public ulong TamanoBytes;
        public int Vida = -1;               // 0..100, % restante; -1 = desconocido
        public int SaludEstimada = -1;      // 0..100, salud general del disco; -1 = desconocido
        public long HorasEncendido = -1;    // -1 = N/D
        public int TemperaturaC = -1;       // -1 = N/D
        // Terabytes escritos estimados (TBW): -1 = N/D.
        public double TerabytesEscritos = -1;
        public string Fuente = "";
        public EstadoDisco Estado;
        public readonly List<string> Motivos = new List<string>();
        public readonly List<string> Diagnostico = new List<string>();

        public string TipoTexto
        {
            get
            {
                // NVMe is checked first, so it overrides TipoConocido and EsSsd, and Bus is never
                // appended in that case.
                if (EsNvme) return "SSD NVMe";
                if (!TipoConocido)
                    return string.IsNullOrEmpty(Bus) ? "Disco" : "Disco " + Bus;      // orientativo: el medio no se pudo determinar
                string tipo = EsSsd ? "SSD" : "HDD";
                return string.IsNullOrEmpty(Bus) ? tipo : tipo + " " + Bus;
            }
        }

        public string CapacidadTexto
        {
            get
            {
                // Zero means the size is unknown, so an empty string is returned and the log shows
                // an empty capacity field.
                if (TamanoBytes == 0) return "";
                // Example: 2,000,398,934,016 bytes gives 2000.4 GB, which is at least 1000, so it
                // shows as "2 TB". 500,107,862,016 bytes gives 500.1 GB, which shows as "500 GB".
                double gb = TamanoBytes / 1000000000.0;      // se muestra en GB (base 10, como el fabricante)
                return gb >= 1000
                    ? (gb / 1000.0).ToString("0.#", CultureInfo.CurrentCulture) + " TB"
                    : gb.ToString("0", CultureInfo.CurrentCulture) + " GB";
            }
        }

        public string EstadoTexto
        {
            get
            {
                // Any Estado value other than the three listed, including the default, falls
                // through to "Desconocido".
                switch (Estado)
                {
                    case EstadoDisco.Bueno: return "Bueno";
                    case EstadoDisco.Precaucion: return "Precaución";
                    case EstadoDisco.Malo: return "Malo";
                    default: return "Desconocido";
                }
            }
        }

        public string ResumenLog()
        {
            var sb = new System.Text.StringBuilder();
            // Hours and TBW use invariant culture, so the decimal separator is fixed.
            // CapacidadTexto still follows the current culture.
            sb.Append("PhysicalDrive").Append(Indice).Append(" | ").Append(Modelo)
              .Append(" | ").Append(TipoTexto).Append(" | ").Append(CapacidadTexto)
              .Append(" | vida=").Append(Vida >= 0 ? Vida + "%" : "N/D")
              .Append(" | salud=").Append(SaludEstimada >= 0 ? SaludEstimada + "%" : "N/D")
              .Append(" | estado=").Append(EstadoTexto)
              .Append(" | horas=").Append(HorasEncendido >= 0 ? HorasEncendido.ToString(CultureInfo.InvariantCulture) : "N/D")
              .Append(" | temp=").Append(TemperaturaC >= 0 ? TemperaturaC + "C" : "N/D")
              .Append(" | TBW=").Append(TerabytesEscritos >= 0 ? TerabytesEscritos.ToString("0.00", CultureInfo.InvariantCulture) : "N/D")
              .Append(" | fuente=").Append(Fuente);
            // The motivos section is added only when at least one reason exists, so the line stays
            // shorter otherwise.
            if (Motivos.Count > 0) sb.Append(" | motivos=").Append(string.Join("; ", Motivos));
            return sb.ToString();
        }
    }
}
