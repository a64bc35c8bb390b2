/*
 * Reads the health of each physical disk from the Windows storage WMI namespace and grades it. The
 * reliability counters are queried first and indexed by DeviceId, and each MSFT_PhysicalDisk is
 * then joined to its counter through that same id. Each disk becomes a SaludDisco that Evaluar
 * fills with reasons, an estimated health and a state, and it is written to the program log. If
 * the counter query fails, disks are still read without counters. If the disk query fails, the
 * disks collected so far are returned and a warning is logged.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace VelmeRa
{
    // Salud de los discos físicos desde las clases WMI de almacenamiento de Windows
    // (MSFT_PhysicalDisk y su MSFT_StorageReliabilityCounter) y las reglas del taller.
    internal static class LectorSaludDiscos
    {
        private const string Ambito = @"root\Microsoft\Windows\Storage";

        public static List<SaludDisco> Analizar()
        {
            var discos = new List<SaludDisco>();
            try
            {
                var contadores = new Dictionary<string, ManagementBaseObject>();
                try
                {
                    // When two counters share a DeviceId, the later one overwrites the earlier one
                    // in the dictionary.
                    foreach (var c in Consultar("MSFT_StorageReliabilityCounter")) contadores[Convert.ToString(c["DeviceId"])] = c;
                }
                catch (Exception ex)
                {
                    MainForm.RegistrarEnLog("DISCOS", "ADVERTENCIA", "Sin contadores de fiabilidad: " + MainForm.DescribirExcepcion(ex, 300));
                }
                // Consultar is a lazy iterator, so a WMI error surfaces inside this foreach and
                // goes to the outer catch.
                foreach (var o in Consultar("MSFT_PhysicalDisk"))
                {
                    string id = Convert.ToString(o["DeviceId"]);
                    int bus = Entero(o["BusType"], 0), medio = Entero(o["MediaType"], 0);
                    int indice;
                    var d = new SaludDisco
                    {
                        Indice = int.TryParse(id, out indice) ? indice : discos.Count,
                        Modelo = Convert.ToString(o["FriendlyName"]).Trim(),
                        Firmware = Convert.ToString(o["FirmwareVersion"]).Trim(),
                        Bus = NombreBus(bus),
                        EsNvme = bus == 17,
                        EsSsd = medio == 4 || bus == 17,
                        TipoConocido = medio == 3 || medio == 4,
                        TamanoBytes = Convert.ToUInt64(o["Size"] ?? 0UL)
                    };
                    // Stays at -1 when the disk has no reliability counter, which tells Evaluar to
                    // ignore errors and to report only MSFT_PhysicalDisk as its source.
                    long errores = -1;
                    ManagementBaseObject c;
                    if (contadores.TryGetValue(id, out c))
                    {
                        // A missing Wear gives -1. For an SSD, Vida is 100 minus the wear capped
                        // at 100: wear 12 gives 88, and wear 130 gives 0. Any other disk gets -1.
                        int desgaste = Entero(c["Wear"], -1);
                        // El desgaste solo tiene sentido en SSD (los HDD informan 0).
                        d.Vida = d.EsSsd && desgaste >= 0 ? 100 - Math.Min(desgaste, 100) : -1;
                        int temperatura = Entero(c["Temperature"], 0);
                        d.TemperaturaC = temperatura > 0 ? temperatura : -1;     // 0 = no la informa
                        // -1 marks an unreported PowerOnHours, so Evaluar skips the hours rule.
                        d.HorasEncendido = c["PowerOnHours"] != null ? Convert.ToInt64(c["PowerOnHours"]) : -1;
                        // Missing read or write counts are taken as 0, so once a counter exists
                        // the sum is at least 0.
                        errores = Convert.ToInt64(c["ReadErrorsUncorrected"] ?? 0UL) + Convert.ToInt64(c["WriteErrorsUncorrected"] ?? 0UL);
                    }
                    // Estas clases no dan los datos escritos: TerabytesEscritos queda en N/D.
                    Evaluar(d, Entero(o["HealthStatus"], 5), errores);
                    MainForm.RegistrarEnLog("DISCOS", "OK", d.ResumenLog());
                    discos.Add(d);
                }
            }
            catch (Exception ex)
            {
                // Mono no implementa System.Management: sin WMI no hay salud de discos.
                MainForm.RegistrarEnLog("DISCOS", "ADVERTENCIA", "No se pudo leer la salud de los discos por WMI: " + MainForm.DescribirExcepcion(ex, 300));
            }
            // An empty list means WMI gave no disks or could not be read at all.
            return discos;
        }

        /// <summary>
        /// Reglas del taller. estadoWindows es HealthStatus de MSFT_PhysicalDisk (0 sano,
        /// 1 advertencia, 2 averiado, otro desconocido); erroresSinCorregir suma los de lectura y
        /// escritura, -1 si no hubo contadores de fiabilidad.
        /// </summary>
        internal static void Evaluar(SaludDisco d, int estadoWindows, long erroresSinCorregir)
        {
            // erroresSinCorregir of -1 means there were no counters, so only the disk class is
            // named as the source.
            d.Fuente = erroresSinCorregir >= 0 ? "WMI MSFT_PhysicalDisk + MSFT_StorageReliabilityCounter" : "WMI MSFT_PhysicalDisk";
            bool malo = false, precaucion = false;
            // The score starts from the remaining life, or from 100 when life is unknown. Each
            // rule may lower it or set the bad or caution flags.
            int salud = d.Vida >= 0 ? d.Vida : 100;
            // Only a positive count marks the disk bad. Both 0 and -1 skip this rule.
            if (erroresSinCorregir > 0)
            {
                d.Motivos.Add(erroresSinCorregir + " errores de lectura/escritura sin corregir");
                malo = true;
            }
            if (estadoWindows == 2)
            {
                d.Motivos.Add("Windows marca el disco como averiado");
                malo = true;
            }
            else if (estadoWindows == 1)
            {
                d.Motivos.Add("Windows advierte un problema en el disco");
                precaucion = true;
            }
            // Life under 30 % adds a reason: under 10 is bad, and 10 to 29 is caution. For
            // example, Vida 25 means caution.
            if (d.Vida >= 0 && d.Vida < 30)
            {
                d.Motivos.Add("le queda " + d.Vida + " % de vida útil");
                if (d.Vida < 10) malo = true; else precaucion = true;
            }
            // The heat limit is 70 °C for SSD or NVMe and 55 °C otherwise. Reaching it subtracts
            // 10 and sets caution.
            int limite = d.EsSsd || d.EsNvme ? 70 : 55;
            if (d.TemperaturaC >= limite)
            {
                d.Motivos.Add("temperatura alta (" + d.TemperaturaC + " °C)");
                salud -= 10;
                precaucion = true;
            }
            // Only a known medium that is not SSD reaches this check, so it applies to media type
            // 3. It triggers at 35000 hours or more.
            if (d.TipoConocido && !d.EsSsd && d.HorasEncendido >= 35000)
            {
                d.Motivos.Add(d.HorasEncendido + " horas encendido: disco mecánico al final de su vida típica");
                salud -= 10;
                precaucion = true;
            }
            // Any measured value, or a HealthStatus of 0 to 2, counts as data. Without data the
            // state is Desconocido and the health is -1.
            bool hayDatos = d.Vida >= 0 || d.TemperaturaC >= 0 || d.HorasEncendido >= 0 || erroresSinCorregir >= 0
                || (estadoWindows >= 0 && estadoWindows <= 2);
            // The flags cap the score. Bad caps it at 20 and caution at 60. For example, an SSD
            // with Vida 75 at 72 °C drops to 65 and is then capped to 60.
            if (malo) salud = Math.Min(salud, 20);
            else if (precaucion) salud = Math.Min(salud, 60);
            d.SaludEstimada = hayDatos ? Math.Max(0, salud) : -1;
            d.Estado = !hayDatos ? EstadoDisco.Desconocido
                : malo ? EstadoDisco.Malo : precaucion ? EstadoDisco.Precaucion : EstadoDisco.Bueno;
        }

        private static IEnumerable<ManagementBaseObject> Consultar(string clase)
        {
            // The searcher is disposed when the enumeration ends or is abandoned.
            using (var s = new ManagementObjectSearcher(Ambito, "SELECT * FROM " + clase))
                foreach (var o in s.Get()) yield return o;
        }

        /// <summary>
        /// A null value gives the default. A value that cannot convert throws, and in Analizar that
        /// ends the disk loop in its outer catch.
        /// </summary>
        private static int Entero(object valor, int porDefecto)
        {
            return valor == null ? porDefecto : Convert.ToInt32(valor);
        }

        /// <summary>
        /// BusType codes outside this list give an empty name.
        /// </summary>
        private static string NombreBus(int bus)
        {
            switch (bus)
            {
                case 1: return "SCSI";
                case 3: return "ATA";
                case 7: return "USB";
                case 8: return "RAID";
                case 10: return "SAS";
                case 11: return "SATA";
                case 12: return "SD";
                case 17: return "NVMe";
                default: return "";
            }
        }
    }
}
