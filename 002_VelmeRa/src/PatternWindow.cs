using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelmeRa
{
    internal class PatternWindow : Form
    {
        public event Action CerradaPorUsuario;
        public bool Mostrado { get { throw new NotImplementedException("PatternWindow: issue del servidor de calibración"); } }
        public void MostrarPatron(Color color) { throw new NotImplementedException("PatternWindow: issue del servidor de calibración " + CerradaPorUsuario); }
    }
}
