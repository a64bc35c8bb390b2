using System;
using System.Threading;
using System.Windows.Forms;

namespace VelmeRa.Tests
{
    // Un solo hilo de ventanas (STA, con bucle de mensajes) para todas las pruebas: con Mono, un
    // segundo hilo de interfaz junto a otro que sigue vivo se queda colgado.
    internal static class HiloUI
    {
        private static readonly Lazy<Form> Principal = new Lazy<Form>(() =>
        {
            Form dueno = null;
            var listo = new ManualResetEventSlim();
            var hilo = new Thread(() =>
            {
                dueno = new Form();
                IntPtr h = dueno.Handle;
                listo.Set();
                Application.Run();
            }) { IsBackground = true };
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            listo.Wait();
            return dueno;
        });

        // Un formulario oculto del hilo, para hacer de dueño y para Invoke.
        public static Form Dueno { get { return Principal.Value; } }

        public static T En<T>(Func<T> f)
        {
            return (T)Dueno.Invoke(f);
        }
    }
}
