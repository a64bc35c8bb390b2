using System;

namespace VelmeRa
{
    internal static class PerfilColorIcc
    {
        public static bool Instalar(double[] r, double[] g, double[] b, out string detalle) { throw new NotImplementedException("PerfilColorIcc: issue del perfil"); }
        public static int Quitar(out string error) { throw new NotImplementedException("PerfilColorIcc: issue del perfil"); }
    }
}
