using System;
using System.Collections.Generic;
using System.Text.Json;

namespace VelmeRa
{
    internal static class RecolectorDiagnostico
    {
        internal sealed class Uso { public double Promedio; }
        internal sealed class DatosCpu { public Uso Uso; }
        internal sealed class DatosRam { public Uso Uso; public double TotalGb; }

        internal sealed class Datos
        {
            public List<string> AvisosRecoleccion = new List<string>();
            public JsonElement? Termico;
            public List<object> DiscosSalud;
            public DatosCpu Cpu;
            public DatosRam Ram;
            public int ProcesosTotales;
        }

        public static Datos Recolectar(int segundos, bool esLaptop, string version, Action<string> estado) { throw new NotImplementedException("RecolectorDiagnostico: issue del diagnóstico"); }
        public static List<object> ConvertirDiscos(List<SaludDisco> discos) { throw new NotImplementedException("RecolectorDiagnostico: issue del diagnóstico"); }
    }
}
