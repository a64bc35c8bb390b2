using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VelmeRa
{
    /// <summary>
    /// El modelo de la calibración. Cada pasada dice cómo responde cada canal del panel a los
    /// valores de la LUT con que se midió; con todas juntas (el ajuste conjunto) se estima esa
    /// respuesta por canal y la corrección siguiente la invierte hacia grises neutros (con la hoja,
    /// también hacia un blanco neutro). Decide si hace falta otra pasada o cuál se queda.
    /// </summary>
    internal static class ModeloCalibracion
    {
        // Desviación que se da por neutra, salvo que el ruido de la medición sea mayor.
        private const double Tolerancia = 0.01;

        // Pasadas como máximo: las que acepta GammaRampControl.
        private const int TopePasadas = 12;

        // Las dos últimas pasadas deben bajar la mejor desviación anterior al menos un 10 %.
        private const double MejoraMinima = 0.9;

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

        // Evalúa la última pasada con todas las anteriores: o pide otra con la LUT nueva, o
        // elige la pasada que se queda.
        public static Evaluacion Evaluar(List<Pasada> pasadas, int n)
        {
            if (pasadas == null || pasadas.Count == 0) throw new ArgumentException("no hay pasadas");
            int k = pasadas.Count - 1;
            Pasada ult = pasadas[k];
            double[] devs = new double[pasadas.Count];
            for (int p = 0; p <= k; p++) devs[p] = Desviacion(pasadas[p], n);

            // El ruido de la desviación: el de cada gris medio más el del blanco que lo normaliza.
            int l0 = (int)Math.Ceiling((n - 1) / 4.0), l1 = (n - 1) * 3 / 4;
            double ruido = 0;
            for (int L = l0; L <= l1; L++) ruido = Math.Max(ruido, Sigma(ult, n, L));
            double tol = Math.Max(Tolerancia, 2 * ruido);

            Evaluacion ev = new Evaluacion { Dev = devs[k], DosSigma = 2 * Sigma(ult, n, (n - 1) / 2) };
            int mejor = ElegirFinal(pasadas);
            string fin = null;
            if (devs[k] <= tol)
                fin = (ult.Hoja ? "Los grises y el blanco quedaron neutros" : "Los grises quedaron neutros") +
                      ": se guarda la pasada " + (mejor + 1) + ", con una desviación de " + Pc(devs[mejor]) +
                      " (tolerancia " + Pc(tol) + ").";
            else if (pasadas.Count >= TopePasadas)
                fin = "Se llegó al máximo de pasadas";
            else if (k >= 2 && Math.Min(devs[k - 1], devs[k]) > MejoraMinima * Minimo(devs, k - 1))
                fin = "La corrección dejó de mejorar con más pasadas";
            else
            {
                ev.Lut = Ajuste(pasadas, n);
                // Si la corrección nueva es la que ya se midió, o la que ya se pidió y Windows
                // recortó (la recortaría igual), otra pasada no daría nada.
                if (MaxDif(ev.Lut, ult.Lut) < 0.5 / 255 || MaxDif(ev.Lut, ult.Objetivo) < 0.5 / 255)
                    fin = "La corrección ya no cambia con más pasadas";
            }
            if (fin != null && !fin.EndsWith("."))
                fin += ": se guarda la mejor medida, la pasada " + (mejor + 1) + ", con una desviación de " + Pc(devs[mejor]) + ".";

            ev.Seguir = fin == null;
            ev.Mensaje = fin ?? "";
            if (!ev.Seguir) { ev.Final = mejor; ev.Lut = null; }
            ev.Detalle = Detallar(ult, n, ev, tol);
            return ev;
        }

        // La pasada medida más neutra; entre iguales, la más reciente.
        public static int ElegirFinal(List<Pasada> pasadas)
        {
            int n = pasadas[0].M[0].Length, mejor = 0;
            double min = double.MaxValue;
            for (int p = 0; p < pasadas.Count; p++)
            {
                double d = Desviacion(pasadas[p], n);
                if (d <= min) { min = d; mejor = p; }
            }
            return mejor;
        }

        public static double MaxDif(double[][] a, double[][] b)
        {
            double m = 0;
            for (int c = 0; c < 3; c++)
                for (int i = 0; i < 256; i++) m = Math.Max(m, Math.Abs(a[c][i] - b[c][i]));
            return m;
        }

        public static double[][] Identidad3()
        {
            double[][] t = new double[3][];
            for (int c = 0; c < 3; c++)
            {
                t[c] = new double[256];
                for (int i = 0; i < 256; i++) t[c][i] = i / 255.0;
            }
            return t;
        }

        public static double[][] Copia(double[][] a)
        {
            return new[] { (double[])a[0].Clone(), (double[])a[1].Clone(), (double[])a[2].Clone() };
        }

        // ====================================================================
        //  Desviación de una pasada
        // ====================================================================

        // Respuesta medida del canal c en el nivel L, sin el negro: sin hoja, relativa al blanco
        // del propio canal (solo cuenta el balance de grises); con hoja, tal cual, porque la
        // cámara está referida a un blanco neutro y el blanco de cada canal también cuenta.
        private static double Respuesta(Pasada p, int c, int L, int n)
        {
            double y = p.M[c][L] - p.M[c][0];
            return p.Hoja ? y : y / (p.M[c][n - 1] - p.M[c][0]);
        }

        // La mayor desviación relativa de un canal respecto a la media de los tres, entre los
        // grises medios (del 25 % al 75 % de la escala).
        private static double Desviacion(Pasada p, int n)
        {
            double max = 0;
            for (int L = (int)Math.Ceiling((n - 1) / 4.0); L <= (n - 1) * 3 / 4; L++)
            {
                double r = Respuesta(p, 0, L, n), g = Respuesta(p, 1, L, n), b = Respuesta(p, 2, L, n);
                double med = (r + g + b) / 3;
                if (!(med > 0)) return 1.0;
                max = Math.Max(max, Math.Max(Math.Abs(r / med - 1), Math.Max(Math.Abs(g / med - 1), Math.Abs(b / med - 1))));
            }
            return max;
        }

        // Error relativo de la respuesta del nivel L: el suyo y el del blanco, medios de los canales.
        private static double Sigma(Pasada p, int n, int L)
        {
            if (p.Se == null) return 0;
            double s = 0;
            for (int c = 0; c < 3; c++) s += p.Se[c][L] * p.Se[c][L] + p.Se[c][n - 1] * p.Se[c][n - 1];
            return Math.Sqrt(s / 3);
        }

        // ====================================================================
        //  Ajuste conjunto y corrección siguiente
        // ====================================================================

        // Estima la respuesta de cada canal con todas las pasadas (relativa a su blanco nativo,
        // con la LUT en 1) y devuelve la LUT que lleva los tres canales a la misma respuesta: la
        // media de las tres nativas. Con hoja, el objetivo de cada canal se escala además para que
        // los blancos de los tres canales midan lo mismo (bajan los más brillantes).
        private static double[][] Ajuste(List<Pasada> pasadas, int n)
        {
            double[][][] curvas = new double[3][][];
            double[] blanco = new double[3];
            Pasada ult = pasadas[pasadas.Count - 1];
            for (int c = 0; c < 3; c++)
            {
                // Primero las pasadas con el blanco de la LUT más alto: la nativa fija la escala y
                // las de blanco recortado (hoja) se pasan a ella con la curva de las anteriores.
                List<Pasada> orden = new List<Pasada>(pasadas);
                int canal = c;
                orden.Sort((a, b) => b.Lut[canal][255].CompareTo(a.Lut[canal][255]));
                List<double> xs = new List<double>(), ys = new List<double>();
                foreach (Pasada p in orden)
                {
                    double escala = xs.Count == 0 ? 1.0 : Valor(curvas[c], p.Lut[c][255]);
                    double rango = p.M[c][n - 1] - p.M[c][0];
                    for (int L = 1; L < n; L++)
                    {
                        xs.Add(p.Lut[c][GammaRampControl.Nivel(L, n)]);
                        ys.Add((p.M[c][L] - p.M[c][0]) / rango * escala);
                    }
                    curvas[c] = Curva(xs, ys);
                }
                blanco[c] = (ult.M[c][n - 1] - ult.M[c][0]) / Valor(curvas[c], ult.Lut[c][255]);
            }
            double bmin = Math.Min(blanco[0], Math.Min(blanco[1], blanco[2]));

            double[][] lut = new double[3][];
            for (int c = 0; c < 3; c++) lut[c] = new double[256];
            for (int i = 1; i < 256; i++)
            {
                double x = i / 255.0;
                double t = (Valor(curvas[0], x) + Valor(curvas[1], x) + Valor(curvas[2], x)) / 3;
                for (int c = 0; c < 3; c++)
                {
                    double v = Inversa(curvas[c], ult.Hoja ? t * bmin / blanco[c] : t);
                    if (double.IsNaN(v)) throw new InvalidOperationException("la respuesta del canal " + c + " no se puede invertir");
                    lut[c][i] = Math.Max(lut[c][i - 1], Math.Min(1.0, v));
                }
            }
            return lut;
        }

        // Curva monótona por los puntos (x, y): ordenados, juntando los de x casi igual y quitando
        // las bajadas del ruido (regresión isótona); quedan x e y positivos y crecientes.
        private static double[][] Curva(List<double> xs, List<double> ys)
        {
            int[] idx = new int[xs.Count];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            Array.Sort(xs.ToArray(), idx);
            List<double> bx = new List<double>(), by = new List<double>(), bw = new List<double>();
            foreach (int i in idx)
            {
                if (!(xs[i] > 0)) continue;
                bx.Add(xs[i]); by.Add(ys[i]); bw.Add(1);
                int u = bx.Count - 1;
                while (u > 0 && (by[u - 1] >= by[u] || bx[u] - bx[u - 1] < 1e-3))
                {
                    double w = bw[u - 1] + bw[u];
                    bx[u - 1] = (bx[u - 1] * bw[u - 1] + bx[u] * bw[u]) / w;
                    by[u - 1] = (by[u - 1] * bw[u - 1] + by[u] * bw[u]) / w;
                    bw[u - 1] = w;
                    bx.RemoveAt(u); by.RemoveAt(u); bw.RemoveAt(u);
                    u--;
                }
            }
            int z = 0;
            while (z < by.Count && !(by[z] > 0)) z++;
            if (by.Count - z < 2) throw new InvalidOperationException("la medición no da una respuesta creciente");
            return new[] { bx.GetRange(z, bx.Count - z).ToArray(), by.GetRange(z, by.Count - z).ToArray() };
        }

        // Tramo de la curva para x (o y, con inv) y su exponente local: entre dos puntos la curva es
        // una potencia (recta en log-log), como la gama de un panel; fuera de ellos sigue la del
        // tramo del extremo, con el exponente acotado.
        private static int Tramo(double[][] cv, double v, bool inv, out double g)
        {
            double[] a = inv ? cv[1] : cv[0];
            int k = 0;
            while (k < a.Length - 2 && v > a[k + 1]) k++;
            g = Math.Log(cv[1][k + 1] / cv[1][k]) / Math.Log(cv[0][k + 1] / cv[0][k]);
            if (v < a[0] || v > a[a.Length - 1]) g = Math.Max(0.5, Math.Min(4.0, g));
            return k;
        }

        private static double Valor(double[][] cv, double x)
        {
            if (x <= 0) return 0;
            int k = Tramo(cv, x, false, out double g);
            return cv[1][k] * Math.Pow(x / cv[0][k], g);
        }

        private static double Inversa(double[][] cv, double y)
        {
            if (y <= 0) return 0;
            int k = Tramo(cv, y, true, out double g);
            return cv[0][k] * Math.Pow(y / cv[1][k], 1 / g);
        }

        // ====================================================================
        //  Textos
        // ====================================================================

        private static double Minimo(double[] a, int cuantos)
        {
            double m = double.MaxValue;
            for (int i = 0; i < cuantos; i++) m = Math.Min(m, a[i]);
            return m;
        }

        private static string Pc(double f)
        {
            return (f * 100).ToString("0.0", CultureInfo.InvariantCulture) + " %";
        }

        private static string Detallar(Pasada p, int n, Evaluacion ev, double tol)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(p.Hoja ? "con hoja" : "sin hoja").Append(", desviación ").Append(Pc(ev.Dev))
              .Append(" (tolerancia ").Append(Pc(tol)).Append(", 2σ ").Append(Pc(ev.DosSigma)).Append(')');
            for (int L = 1; L < n - 1; L++)
            {
                sb.Append("; gris ").Append(GammaRampControl.Nivel(L, n)).Append(':');
                for (int c = 0; c < 3; c++)
                    sb.Append(' ').Append("RGB"[c]).Append(' ').Append(Respuesta(p, c, L, n).ToString("0.0000", CultureInfo.InvariantCulture));
            }
            if (p.Hoja)
                sb.Append("; blanco R ").Append(Respuesta(p, 0, n - 1, n).ToString("0.0000", CultureInfo.InvariantCulture))
                  .Append(" G ").Append(Respuesta(p, 1, n - 1, n).ToString("0.0000", CultureInfo.InvariantCulture))
                  .Append(" B ").Append(Respuesta(p, 2, n - 1, n).ToString("0.0000", CultureInfo.InvariantCulture));
            if (ev.Seguir) sb.Append("; corrección siguiente ±").Append((MaxDif(ev.Lut, Identidad3()) * 255).ToString("0.0", CultureInfo.InvariantCulture)).Append("/255");
            else sb.Append("; se queda la pasada ").Append(ev.Final + 1);
            return sb.ToString();
        }
    }
}
