using System;
using System.Collections.Generic;

namespace VelmeRa
{
    internal static class LectorSaludDiscos
    {
        public static List<SaludDisco> Analizar() { throw new NotImplementedException("LectorSaludDiscos: issue del diagnóstico"); }
    }
}
