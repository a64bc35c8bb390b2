using System;

namespace VelmeRa
{
    internal enum ModoColor { Sdr, Hdr, Acm }

    internal static class DetectorHdr
    {
        internal sealed class Apagado
        {
            public bool Alguno;
        }

        public static ModoColor ModoPrincipal(out string detalle) { throw new NotImplementedException("DetectorHdr: issue de la pantalla"); }
        public static string QueHayEncendido(out bool varios) { throw new NotImplementedException("DetectorHdr: issue de la pantalla"); }
        public static bool ApagarModoColor(Apagado apagado, out string detalle) { throw new NotImplementedException("DetectorHdr: issue de la pantalla"); }
        public static string RestaurarModoColor(Apagado apagado) { throw new NotImplementedException("DetectorHdr: issue de la pantalla"); }
    }
}
