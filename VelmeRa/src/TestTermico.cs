using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VelmeRa
{
    // Test térmico: pone todos los núcleos al máximo durante un rato y mide el trabajo hecho cada
    // segundo. Si al final rinde bastante menos que al principio, el procesador se frena (por calor
    // o por energía). La GPU no se carga: necesitaría un renderizador 3D.
    internal sealed class TestTermico
    {
        private const double CaidaFrenado = 15;     // % de caída que ya cuenta como frenado
        private readonly int segundos;
        private volatile bool parar;

        /// <summary>El informe JSON de la última pasada de esta sesión; null si no hubo.</summary>
        public string Reporte { get; private set; }

        public TestTermico(int segundos)
        {
            this.segundos = segundos;
        }

        public Task Ejecutar()
        {
            return Task.Run(() => Medir());
        }

        private void Medir()
        {
            int nucleos = Environment.ProcessorCount;
            // Un contador por hilo, separados 8 posiciones para que no compartan línea de caché.
            var trabajo = new long[nucleos * 8];
            parar = false;
            var hilos = Enumerable.Range(0, nucleos).Select(i => new Thread(() => Cargar(trabajo, i * 8)) { IsBackground = true }).ToList();
            hilos.ForEach(h => h.Start());
            var porSegundo = new List<long>();
            long previo = 0;
            var reloj = System.Diagnostics.Stopwatch.StartNew();
            for (int s = 1; s <= segundos; s++)
            {
                Thread.Sleep((int)Math.Max(0, s * 1000 - reloj.ElapsedMilliseconds));
                long total = 0;
                for (int i = 0; i < nucleos; i++) total += Interlocked.Read(ref trabajo[i * 8]);
                porSegundo.Add(total - previo);
                previo = total;
            }
            parar = true;
            hilos.ForEach(h => h.Join());

            // El primer segundo no cuenta (arranque de los hilos); se comparan 5 s al principio y al final.
            int v = Math.Max(1, Math.Min(5, (porSegundo.Count - 1) / 3));
            double inicio = porSegundo.Skip(1).Take(v).Average();
            double fin = porSegundo.Skip(porSegundo.Count - v).Average();
            double caida = inicio > 0 ? Math.Round(100 * (inicio - fin) / inicio, 1) : 0;
            Reporte = JsonSerializer.Serialize(new
            {
                duracion_segundos = segundos,
                nucleos = nucleos,
                unidad = "bloques de cálculo por segundo, todos los núcleos",
                trabajo_por_segundo_inicio = Math.Round(inicio),
                trabajo_por_segundo_final = Math.Round(fin),
                caida_porcentaje = caida,
                se_frena = caida >= CaidaFrenado,
                trabajo_por_segundo = porSegundo,
                gpu = "no incluida: cargar la GPU necesita un renderizador 3D; el test solo cargó el procesador"
            });
        }

        private void Cargar(long[] trabajo, int posicion)
        {
            double x = 0;
            while (!parar)
            {
                for (int k = 1; k < 20000; k++) x = Math.Sqrt(x + k);
                Interlocked.Increment(ref trabajo[posicion]);
            }
            GC.KeepAlive(x);
        }
    }
}
