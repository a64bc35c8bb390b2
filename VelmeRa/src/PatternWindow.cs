using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelmeRa
{
    // Ventana del patrón: sin bordes, a pantalla completa y siempre encima en el monitor principal,
    // pintada de un solo color para que el celular lo mida. Esc o un clic la ocultan y avisan con
    // CerradaPorUsuario (el servidor cancela entonces la calibración).
    internal class PatternWindow : Form
    {
        public event Action CerradaPorUsuario;

        // Se escribe en el hilo de la ventana y lo lee el vigilante del servidor desde otro hilo.
        private volatile bool _mostrado;

        public bool Mostrado { get { return _mostrado; } }

        public PatternWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            Bounds = Screen.PrimaryScreen.Bounds;
        }

        public void MostrarPatron(Color color)
        {
            BackColor = color;
            // Se vuelve a fijar por si el monitor principal cambió de resolución desde la última vez.
            Bounds = Screen.PrimaryScreen.Bounds;
            if (!Visible) Show();
            Activate();
            Invalidate();
            Update();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            _mostrado = Visible;
            base.OnVisibleChanged(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) CerrarPorUsuario();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            CerrarPorUsuario();
        }

        private void CerrarPorUsuario()
        {
            Hide();
            CerradaPorUsuario?.Invoke();
        }
    }
}
