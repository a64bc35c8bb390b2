using System;
using System.Collections.Generic;

namespace VelmeRa
{
    internal static class ModeloCalibracion
    {
        internal sealed class Pasada
        {
            public double[][] Lut, Objetivo, M, Se, W, SeW;
            public double Atenuacion;
            public bool Hoja;
            public double[] TW, TG;
        }

        internal sealed class Evaluacion
        {
            public double Dev, DosSigma;
            public string Mensaje = "", Detalle = "";
            public bool Seguir;
            public double[][] Lut;
            public int Final;
        }

        public static Evaluacion Evaluar(List<Pasada> pasadas, int n) { throw new NotImplementedException("ModeloCalibracion: issue del modelo"); }
        public static int ElegirFinal(List<Pasada> pasadas) { throw new NotImplementedException("ModeloCalibracion: issue del modelo"); }
        public static double MaxDif(double[][] a, double[][] b) { throw new NotImplementedException("ModeloCalibracion: issue del modelo"); }
        public static double[][] Identidad3() { throw new NotImplementedException("ModeloCalibracion: issue del modelo"); }
        public static double[][] Copia(double[][] a) { throw new NotImplementedException("ModeloCalibracion: issue del modelo"); }
    }
}
