using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelmeRa
{
    // Recolecta el uso de recursos del equipo durante unos segundos para el diagnóstico con IA.
    // Lo que la plataforma no da queda en AvisosRecoleccion con el motivo y el resto se envía igual.
    // Son propiedades (no campos) porque System.Text.Json solo serializa propiedades.
    internal static class RecolectorDiagnostico
    {
        internal sealed class Uso
        {
            public double Promedio { get; set; }
            public double Maximo { get; set; }
        }

        internal sealed class DatosCpu
        {
            public Uso Uso { get; set; }
            public int Nucleos { get; set; }
        }

        internal sealed class DatosRam
        {
            public Uso Uso { get; set; }
            public double TotalGb { get; set; }
            public double LibreGb { get; set; }
        }

        internal sealed class Proceso
        {
            public string Nombre { get; set; }
            public int Instancias { get; set; }
            public double CpuPorcentaje { get; set; }   // % de todo el procesador durante el muestreo
            public double RamMb { get; set; }
        }

        internal sealed class Bateria
        {
            public int Porcentaje { get; set; }         // -1 = desconocido
            public string Estado { get; set; }
            public bool Enchufado { get; set; }
            public int MinutosRestantes { get; set; }   // -1 = desconocido
        }

        internal sealed class ProgramaInicio
        {
            public string Nombre { get; set; }
            public string Comando { get; set; }
            public string Origen { get; set; }
        }

        internal sealed class Disco
        {
            public string Modelo { get; set; }
            public string Tipo { get; set; }
            public string Capacidad { get; set; }
            public int? VidaPorcentaje { get; set; }
            public int? SaludPorcentaje { get; set; }
            public string Estado { get; set; }
            public long? HorasEncendido { get; set; }
            public int? TemperaturaC { get; set; }
            public double? TerabytesEscritos { get; set; }
            public List<string> Motivos { get; set; }
        }

        internal sealed class Datos
        {
            public string Version { get; set; }
            public string Fecha { get; set; }
            public string SistemaOperativo { get; set; }
            public bool EsLaptop { get; set; }
            public int SegundosMuestreo { get; set; }
            public DatosCpu Cpu { get; set; }
            public DatosRam Ram { get; set; }
            public Uso Disco { get; set; }      // % de tiempo activo de los discos
            public Uso Gpu { get; set; }        // % de uso del motor 3D
            public int ProcesosTotales { get; set; }
            public List<Proceso> ProcesosCpu { get; set; } = new List<Proceso>();
            public List<Proceso> ProcesosRam { get; set; } = new List<Proceso>();
            public List<Bateria> Baterias { get; set; } = new List<Bateria>();
            public List<ProgramaInicio> ProgramasInicio { get; set; } = new List<ProgramaInicio>();
            public List<Disco> DiscosSalud { get; set; }
            public JsonElement? Termico { get; set; }
            public List<string> AvisosRecoleccion { get; set; } = new List<string>();
        }

        private const int MaxProcesos = 8;

        /// <summary>
        /// Blocks the calling thread for about segundos seconds because of the per-second sleep;
        /// estado is invoked on that same thread.
        /// </summary>
        public static Datos Recolectar(int segundos, bool esLaptop, string version, Action<string> estado)
        {
            var datos = new Datos
            {
                Version = version,
                Fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                SistemaOperativo = Environment.OSVersion.VersionString,
                EsLaptop = esLaptop,
                SegundosMuestreo = segundos
            };
            var avisos = datos.AvisosRecoleccion;
            // ComputerInfo gives total and available physical memory in bytes.
            var ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
            var cpu = Contador("cpu", avisos, () => new PerformanceCounter("Processor", "% Processor Time", "_Total"));
            // 100 - % inactivo: "% Disk Time" pasa de 100 con varias peticiones en cola.
            var disco = Contador("disco", avisos, () => new PerformanceCounter("PhysicalDisk", "% Idle Time", "_Total"));
            var gpu = ContadoresGpu(avisos);
            var antes = TiemposProcesos();
            var reloj = Stopwatch.StartNew();
            var usoCpu = new List<double>();
            var usoRam = new List<double>();
            var usoDisco = new List<double>();
            var usoGpu = new List<double>();
            // Sleeping before each read makes every counter value an average over a full second
            // since the previous NextValue.
            for (int s = 1; s <= segundos; s++)
            {
                estado?.Invoke("Midiendo el uso del equipo... " + s + " de " + segundos + " s");
                Thread.Sleep(1000);
                if (cpu != null) usoCpu.Add(Math.Min(100, cpu.NextValue()));
                // RAM is an instantaneous share used: 16 GB total with 4 GB available gives 75.
                usoRam.Add(100.0 * (ci.TotalPhysicalMemory - ci.AvailablePhysicalMemory) / ci.TotalPhysicalMemory);
                if (disco != null) usoDisco.Add(Math.Max(0, 100 - disco.NextValue()));
                // A 3D engine whose process exited reads as 0 instead of aborting the sample; the
                // sum across engines is capped at 100.
                if (gpu != null) usoGpu.Add(Math.Min(100, gpu.Sum(c => { try { return c.NextValue(); } catch { return 0f; } })));
            }
            // The measured time, not segundos, is used later, because sleeps plus counter reads
            // make the loop longer than its nominal length.
            double segundosReales = reloj.Elapsed.TotalSeconds;
            datos.Cpu = new DatosCpu { Uso = Resumen(usoCpu), Nucleos = Environment.ProcessorCount };
            datos.Ram = new DatosRam
            {
                Uso = Resumen(usoRam),
                TotalGb = Math.Round(ci.TotalPhysicalMemory / 1073741824.0, 1),
                LibreGb = Math.Round(ci.AvailablePhysicalMemory / 1073741824.0, 1)
            };
            // null means the counter could not be created; -1 from Resumen means there were no
            // samples.
            datos.Disco = disco != null ? Resumen(usoDisco) : null;
            datos.Gpu = gpu != null ? Resumen(usoGpu) : null;

            estado?.Invoke("Buscando qué programas usan el equipo...");
            Procesos(datos, antes, segundosReales);
            Baterias(datos);
            Inicio(datos);
            return datos;
        }

        /// <summary>
        /// Negative values mean unknown and become null, so the JSON carries no number; a null list
        /// gives an empty result.
        /// </summary>
        public static List<Disco> ConvertirDiscos(List<SaludDisco> discos)
        {
            return (discos ?? new List<SaludDisco>()).Select(d => new Disco
            {
                Modelo = d.Modelo,
                Tipo = d.TipoTexto,
                Capacidad = d.CapacidadTexto,
                VidaPorcentaje = d.Vida >= 0 ? d.Vida : (int?)null,
                SaludPorcentaje = d.SaludEstimada >= 0 ? d.SaludEstimada : (int?)null,
                Estado = d.EstadoTexto,
                HorasEncendido = d.HorasEncendido >= 0 ? d.HorasEncendido : (long?)null,
                TemperaturaC = d.TemperaturaC >= 0 ? d.TemperaturaC : (int?)null,
                TerabytesEscritos = d.TerabytesEscritos >= 0 ? Math.Round(d.TerabytesEscritos, 2) : (double?)null,
                Motivos = d.Motivos.ToList()
            }).ToList();
        }

        /// <summary>Crea el contador y descarta su primera lectura (siempre 0); si la categoría
        /// no existe en esta plataforma, deja el aviso y devuelve null.</summary>
        private static PerformanceCounter Contador(string que, List<string> avisos, Func<PerformanceCounter> crear)
        {
            try
            {
                var c = crear();
                // Checked after creation because the constructor does not fail on a missing
                // category.
                if (!PerformanceCounterCategory.Exists(c.CategoryName))
                {
                    avisos.Add(que + ": el sistema no tiene el contador de rendimiento \"" + c.CategoryName + "\"");
                    return null;
                }
                // This first reading only sets the baseline for the next one.
                c.NextValue();
                return c;
            }
            catch (Exception ex)
            {
                avisos.Add(que + ": " + ex.Message);
                return null;
            }
        }

        // El uso de GPU es la suma de los motores 3D de "GPU Engine" (Windows 10 1709 o posterior).
        private static List<PerformanceCounter> ContadoresGpu(List<string> avisos)
        {
            try
            {
                if (!PerformanceCounterCategory.Exists("GPU Engine"))
                {
                    avisos.Add("gpu: el sistema no tiene el contador de rendimiento \"GPU Engine\"");
                    return null;
                }
                // Only instances ending in engtype_3D count; with none, the list is empty and
                // every sample sums to 0.
                var lista = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                    .Where(i => i.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase))
                    .Select(i => new PerformanceCounter("GPU Engine", "Utilization Percentage", i)).ToList();
                foreach (var c in lista) c.NextValue();
                return lista;
            }
            catch (Exception ex)
            {
                avisos.Add("gpu: " + ex.Message);
                return null;
            }
        }

        private static Uso Resumen(List<double> valores)
        {
            // -1 marks "no samples", for example when segundos is 0.
            if (valores.Count == 0) return new Uso { Promedio = -1, Maximo = -1 };
            return new Uso { Promedio = Math.Round(valores.Average(), 1), Maximo = Math.Round(valores.Max(), 1) };
        }

        private static Dictionary<int, TimeSpan> TiemposProcesos()
        {
            var tiempos = new Dictionary<int, TimeSpan>();
            foreach (var p in Process.GetProcesses())
            {
                // A process whose time cannot be read is left out, so it later counts as 0 CPU.
                try { tiempos[p.Id] = p.TotalProcessorTime; } catch { }
                p.Dispose();
            }
            return tiempos;
        }

        // Agrupa por nombre (un navegador son muchos procesos); el uso de CPU es el tiempo de
        // procesador gastado durante el muestreo respecto de todo el procesador.
        private static void Procesos(Datos datos, Dictionary<int, TimeSpan> antes, double segundos)
        {
            var filas = new List<Tuple<string, double, long>>();
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    TimeSpan previo;
                    // A process started during sampling has no earlier time and counts 0.
                    double cpu = antes.TryGetValue(p.Id, out previo) ? (p.TotalProcessorTime - previo).TotalSeconds : 0;
                    // "Idle" (Id 0) de Windows no cuenta: su tiempo es el procesador libre.
                    if (p.Id != 0) filas.Add(Tuple.Create(p.ProcessName, cpu, p.WorkingSet64));
                }
                catch { }   // terminó o es de otro usuario
                p.Dispose();
            }
            // The count excludes Idle and processes that could not be read.
            datos.ProcesosTotales = filas.Count;
            // 4 s on 8 logical cores gives 32 CPU-seconds, so a group that used 8 s shows 25.0;
            // RAM sums the working sets of every instance.
            var grupos = filas.GroupBy(f => f.Item1).Select(g => new Proceso
            {
                Nombre = g.Key,
                Instancias = g.Count(),
                CpuPorcentaje = Math.Round(100 * g.Sum(f => f.Item2) / (segundos * Environment.ProcessorCount), 1),
                RamMb = Math.Round(g.Sum(f => f.Item3) / 1048576.0)
            }).ToList();
            // Groups with no CPU time are left out of the CPU list; the RAM list always takes the
            // top MaxProcesos.
            datos.ProcesosCpu = grupos.Where(g => g.CpuPorcentaje > 0).OrderByDescending(g => g.CpuPorcentaje).Take(MaxProcesos).ToList();
            datos.ProcesosRam = grupos.OrderByDescending(g => g.RamMb).Take(MaxProcesos).ToList();
        }

        private static void Baterias(Datos datos)
        {
            try
            {
                var ps = SystemInformation.PowerStatus;
                // Without a system battery the list stays empty.
                if ((ps.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) != 0) return;
                // BatteryLifePercent is a 0..1 fraction (0.87 → 87), anything above 1 is unknown;
                // BatteryLifeRemaining is in seconds (5400 → 90) with -1 for unknown.
                datos.Baterias.Add(new Bateria
                {
                    Porcentaje = ps.BatteryLifePercent <= 1 ? (int)Math.Round(ps.BatteryLifePercent * 100) : -1,
                    Estado = ps.BatteryChargeStatus.ToString(),
                    Enchufado = ps.PowerLineStatus == PowerLineStatus.Online,
                    MinutosRestantes = ps.BatteryLifeRemaining >= 0 ? ps.BatteryLifeRemaining / 60 : -1
                });
            }
            catch (Exception ex)
            {
                // The inner exception, when there is one, carries the actual cause.
                datos.AvisosRecoleccion.Add("baterias: " + (ex.InnerException ?? ex).GetType().Name + ": " + (ex.InnerException ?? ex).Message);
            }
        }

        private static void Inicio(Datos datos)
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            var claves = new[]
            {
                Tuple.Create(Registry.CurrentUser, run, "HKCU"),
                Tuple.Create(Registry.LocalMachine, run, "HKLM"),
                Tuple.Create(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "HKLM 32 bits")
            };
            // Each key is read separately: a missing key is skipped, an unreadable one becomes a
            // warning, and the rest are still read.
            foreach (var c in claves)
            {
                try
                {
                    using (var k = c.Item1.OpenSubKey(c.Item2))
                    {
                        if (k == null) continue;
                        foreach (var n in k.GetValueNames())
                            datos.ProgramasInicio.Add(new ProgramaInicio { Nombre = n, Comando = Convert.ToString(k.GetValue(n)), Origen = c.Item3 });
                    }
                }
                catch (Exception ex)
                {
                    datos.AvisosRecoleccion.Add("inicio " + c.Item3 + ": " + ex.Message);
                }
            }
        }
    }
}
