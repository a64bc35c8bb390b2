// Reemplazo de CalibracionServer.GenerarCertAutofirmado bajo Mono 6.8, donde
// new CertificateRequest(...) lanza PlatformNotSupportedException: hace el mismo certificado
// autofirmado (RSA 2048, SHA-256, SAN con cada IP de la LAN como IP y como DNS, sin CA, uso de
// servidor TLS, 390 días) con openssl y lo deja en _cert/_certIps, así PrepararCertificado lo conserva.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace VelmeRa.Stubs
{
    internal static class CertificadoOpenssl
    {
        private const BindingFlags Estatico = BindingFlags.NonPublic | BindingFlags.Static;

        public static void Preparar(Assembly velmera)
        {
            Type t = velmera.GetType("VelmeRa.CalibracionServer", true);
            object[] args = { null };
            var ips = (List<string>)t.GetMethod("ObtenerIpsLan", Estatico).Invoke(null, args);
            string dir = Path.Combine(Path.GetTempPath(), "velmera-cert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string san = string.Join(",", ips.Select(ip => "IP:" + ip + ",DNS:" + ip));
                Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -sha256 -days 390 -subj \"/CN=VelmeRa Calibracion\""
                    + " -addext \"subjectAltName=" + san + "\" -addext basicConstraints=CA:FALSE"
                    + " -addext extendedKeyUsage=serverAuth -keyout clave.pem -out cert.pem");
                Openssl(dir, "pkcs12 -export -inkey clave.pem -in cert.pem -out cert.pfx -passout pass:"
                    + " -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                var cert = new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "cert.pfx")), "", X509KeyStorageFlags.Exportable);
                if (!cert.HasPrivateKey) throw new InvalidOperationException("el PFX no trae la clave privada");
                t.GetField("_cert", Estatico).SetValue(null, cert);
                t.GetField("_certIps", Estatico).SetValue(null, new HashSet<string>(ips));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        private static void Openssl(string dir, string args)
        {
            var psi = new ProcessStartInfo("openssl", args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("openssl " + args.Split(' ')[0] + ": " + error);
            }
        }
    }
}
