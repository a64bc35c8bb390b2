using System.Drawing;
using System.Windows.Forms;

namespace VelmeRa
{
    // Colores del tema oscuro de VelmeRa, los mismos que usan los probadores.
    internal static class TemaVisual
    {
        public static readonly Color FondoVentana = Color.FromArgb(30, 30, 30);
        public static readonly Color FondoCard = Color.FromArgb(45, 45, 48);
        public static readonly Color TextoPrincipal = Color.White;
        public static readonly Color TextoSecundario = Color.FromArgb(180, 180, 180);
        public static readonly Color AcentoCian = Color.FromArgb(0, 188, 212);

        /// <summary>
        /// Primary buttons are filled cyan with dark text and no border. Secondary ones take the
        /// card background, white text and a 1-pixel cyan border. Each call creates a new Font.
        /// </summary>
        public static void EstilizarBoton(Button boton, bool primario)
        {
            boton.FlatStyle = FlatStyle.Flat;
            boton.FlatAppearance.BorderSize = primario ? 0 : 1;
            boton.FlatAppearance.BorderColor = AcentoCian;
            boton.BackColor = primario ? AcentoCian : FondoCard;
            boton.ForeColor = primario ? FondoVentana : TextoPrincipal;
            boton.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            boton.Cursor = Cursors.Hand;
        }
    }
}
