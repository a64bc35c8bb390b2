using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Mono no aguanta varios hilos de interfaz a la vez: las pruebas van de una en una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelmeRa.Tests
{
    // Rutas del repositorio y de lo compilado, para las pruebas que arrancan los programas.
    internal static class Entorno
    {
        public static readonly string Raiz = BuscarRaiz();

        private static string BuscarRaiz()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "VelmeRa.sln"))) dir = dir.Parent;
            if (dir == null) throw new InvalidOperationException("No se encontró VelmeRa.sln");
            return dir.FullName;
        }

        // El exe compilado de un proyecto (bin/<Configuration>/net48), el más reciente.
        public static string Exe(string proyecto, string nombre)
        {
            return Directory.GetFiles(Path.Combine(Raiz, proyecto, "bin"), nombre, SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
        }

        public static string CarpetaTemporal()
        {
            string d = Path.Combine(Path.GetTempPath(), "velmera-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Un proceso con las bibliotecas y programas de reemplazo de stubs/ a mano.
        public static ProcessStartInfo ConStubs(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Raiz, "stubs", "lib") + ":" + Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
            psi.EnvironmentVariables["PATH"] = Path.Combine(Raiz, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            return psi;
        }
    }
}
