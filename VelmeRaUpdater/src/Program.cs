/*
 * Downloads a new VelmeRa.exe, checks it against a caller-supplied SHA-256 and swaps it into the
 * install folder before relaunching it. Main runs the steps in a fixed order: read arguments,
 * verify the install folder, close running VelmeRa processes, download to a temp file, check the
 * hash, replace the executable, then restart. The static log path is shared by Main and
 * EscribirLog. It stays empty until the arguments are validated, so early messages reach only the
 * console. Every failure path goes through FinalizarConError, which pauses for a key press.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace VelmeRaUpdater
{
    class Program
    {
        /// <summary>
        /// Empty until Main sets it. While it is empty, EscribirLog skips the file write.
        /// </summary>
        private static string rutaLogFisico = "";

        static async Task Main(string[] args)
        {
            Console.Title = "VelmeRa - Motor de Actualización";

            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                // La ruta actual de ejecución de VelmeRa
                string rutaDestinoFinal = args.Length > 0 ? args[0].Replace("\"", "").Trim() : AppDomain.CurrentDomain.BaseDirectory;
                // Positional arguments are install folder, download URL and expected hash, each
                // with quotes stripped. With no first argument the updater's own folder is used.
                string urlDescarga = args.Length > 1 ? args[1].Replace("\"", "").Trim() : "";
                // El SHA-256 de la versión publicada, que quien llama da junto con la URL
                string sha256Esperado = args.Length > 2 ? args[2].Replace("\"", "").Trim() : "";

                // Both URL and hash are required. The log path is not set yet, so this error
                // appears only on the console.
                if (string.IsNullOrEmpty(urlDescarga) || string.IsNullOrEmpty(sha256Esperado))
                {
                    EscribirLog("[!] ERROR CRÍTICO: No se proporcionó la URL de descarga o su SHA-256.");
                    FinalizarConError();
                    return;
                }

                // The log lives in the install folder and is deleted first so each run starts a
                // fresh file. If the delete fails, the error is ignored and new lines are
                // appended.
                rutaLogFisico = Path.Combine(rutaDestinoFinal, "VelmeRa_Log.txt");

                if (File.Exists(rutaLogFisico))
                {
                    try { File.Delete(rutaLogFisico); } catch { }
                }

                EscribirLog("========================================");
                EscribirLog("   INICIANDO ACTUALIZACIÓN DE VELMERA");
                EscribirLog("========================================");
                EscribirLog($"[*] Ruta detectada de instalación: {rutaDestinoFinal}");
                EscribirLog($"[*] URL de descarga: {urlDescarga}");

                // Validar que VelmeRa.exe exista en la ruta indicada (Seguridad)
                if (!File.Exists(Path.Combine(rutaDestinoFinal, "VelmeRa.exe")))
                {
                    EscribirLog("[!] ERROR CRÍTICO: No se encontró VelmeRa.exe en la ruta especificada.");
                    FinalizarConError();
                    return;
                }

                // 1. Definir archivo temporal seguro
                string rutaTemporal = Path.Combine(Path.GetTempPath(), "update_temp.exe");

                // 2. Matar el programa principal (VelmeRa)
                EscribirLog("[*] Buscando procesos activos de VelmeRa...");
                // Matches every process named VelmeRa, whichever folder it runs from. The running
                // executable must be closed before its file can be deleted further down.
                Process[] procesos = Process.GetProcessesByName("VelmeRa");
                if (procesos.Length > 0)
                {
                    foreach (Process p in procesos)
                    {
                        EscribirLog($"[*] Proceso encontrado (PID: {p.Id}). Cerrando...");
                        // Waits up to 3000 ms for the process to end on its own, and only then
                        // kills it.
                        p.WaitForExit(3000); // Espera 3 segundos por si está guardando algo
                        if (!p.HasExited)
                        {
                            p.Kill();
                        }
                    }
                }

                // 3. Descargar la actualización
                EscribirLog("[*] Conectando con el servidor para descargar la actualización...");
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("User-Agent", "VelmeRa-Updater");
                    var response = await client.GetAsync(urlDescarga);
                    response.EnsureSuccessStatusCode();

                    EscribirLog("[*] Descargando actualización...");
                    // FileMode.Create overwrites any update_temp.exe left by an earlier run.
                    using (var fs = new FileStream(rutaTemporal, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fs);
                    }
                }

                // Integer division rounds down: 5,242,880 bytes gives 5 MB, and 900,000 bytes
                // gives 0 MB.
                EscribirLog($"[+] Descarga completada. Tamaño: {new FileInfo(rutaTemporal).Length / 1024 / 1024} MB.");

                // Solo se instala la versión publicada: la descarga debe tener el SHA-256 esperado
                string sha256Descarga;
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(rutaTemporal))
                {
                    // BitConverter yields uppercase pairs like "AB-CD-…". Removing dashes leaves
                    // 64 hex characters, and the case-insensitive comparison also accepts a
                    // lowercase expected hash.
                    sha256Descarga = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                }
                // The hash is checked before VelmeRa.exe is touched, so a mismatch deletes only
                // the temp file and leaves the installed version in place.
                if (!sha256Descarga.Equals(sha256Esperado, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(rutaTemporal);
                    EscribirLog($"[!] ERROR CRÍTICO: La descarga no coincide con el SHA-256 esperado ({sha256Descarga}). VelmeRa.exe no se reemplazó.");
                    FinalizarConError();
                    return;
                }

                // 4. Reemplazar el Ejecutable (la descarga ya es directamente el EXE)
                EscribirLog("[*] Preparando reemplazo de archivo ejecutable...");

                string rutaEjecutableActual = Path.Combine(rutaDestinoFinal, "VelmeRa.exe");

                // Reemplazo directo y seguro
                if (File.Exists(rutaEjecutableActual))
                {
                    // The old file is deleted first because the two-argument File.Move throws when
                    // the destination already exists.
                    File.Delete(rutaEjecutableActual);
                }
                File.Move(rutaTemporal, rutaEjecutableActual);

                EscribirLog("[+] Reemplazo exitoso.");

                // 5. Reiniciar la aplicación
                EscribirLog("========================================");
                EscribirLog("[+] ¡ACTUALIZACIÓN FINALIZADA EXITOSAMENTE!");
                EscribirLog("========================================");
                EscribirLog("[*] Reiniciando VelmeRa en 2 segundos...");

                await Task.Delay(2000);
                // Shell execution with the install folder as working directory, so the new process
                // resolves relative paths there.
                Process.Start(new ProcessStartInfo
                {
                    FileName = rutaEjecutableActual,
                    WorkingDirectory = rutaDestinoFinal,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Catches network errors, non-success HTTP status from EnsureSuccessStatusCode,
                // and file errors from any step above.
                EscribirLog($"\n[!!!] ERROR CRÍTICO GENERAL: {ex.Message}");
                FinalizarConError();
            }
        }

        /// <summary>
        /// The console gets the bare message and the file gets it with an HH:mm:ss prefix. File
        /// write errors are swallowed so logging never stops an update.
        /// </summary>
        static void EscribirLog(string mensaje)
        {
            string textoFormateado = $"[{DateTime.Now:HH:mm:ss}] {mensaje}";
            Console.WriteLine(mensaje);

            try
            {
                if (!string.IsNullOrEmpty(rutaLogFisico))
                {
                    File.AppendAllText(rutaLogFisico, textoFormateado + Environment.NewLine);
                }
            }
            catch { }
        }

        static void FinalizarConError()
        {
            EscribirLog("\n[!] El actualizador ha fallado. La consola se pausará para que leas este error.");
            Console.WriteLine("[*] Presiona cualquier tecla para salir...");
            // Blocks until a key is pressed so the console stays open. Main then returns without
            // further steps.
            Console.ReadKey();
        }
    }
}
