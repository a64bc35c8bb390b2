// Reemplazo del arranque de VelmeRa.exe en Windows: prepara antes el certificado del servidor de
// colores con CertificadoOpenssl (Mono no puede hacerlo) y luego ejecuta el propio VelmeRa.exe
// en un dominio cuya base y configuración son las suyas, así sigue siendo el ensamblado de
// entrada (Application.ExecutablePath, la versión). Uso: mono VelmeRaCertificado.exe <VelmeRa.exe>
using System;
using System.IO;
using System.Reflection;

namespace VelmeRa.Stubs
{
    internal static class Lanzador
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string exe = Path.GetFullPath(args[0]);
            var config = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exe), ConfigurationFile = exe + ".config" };
            AppDomain dominio = AppDomain.CreateDomain("VelmeRa", null, config);
            // El lanzador se carga también en ese dominio, para que Preparar corra allí.
            dominio.Load(File.ReadAllBytes(typeof(Lanzador).Assembly.Location));
            dominio.SetData("exe", exe);
            dominio.DoCallBack(Preparar);
            return dominio.ExecuteAssembly(exe);
        }

        private static void Preparar()
        {
            CertificadoOpenssl.Preparar(Assembly.LoadFrom((string)AppDomain.CurrentDomain.GetData("exe")));
        }
    }
}
