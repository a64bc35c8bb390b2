// Reemplazo del arranque de VelmeRa.exe en Windows: prepara antes el certificado del servidor de
// colores con CertificadoOpenssl (Mono no puede hacerlo) y luego ejecuta el punto de entrada
// del propio VelmeRa.exe. Uso: mono VelmeRaCertificado.exe <ruta de VelmeRa.exe>
using System;
using System.Reflection;

namespace VelmeRa.Stubs
{
    internal static class Lanzador
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Assembly velmera = Assembly.LoadFrom(args[0]);
            CertificadoOpenssl.Preparar(velmera);
            velmera.EntryPoint.Invoke(null, null);
        }
    }
}
