using System;
using System.Windows.Forms;

namespace VelmeRa
{
    // ---------------------------------------------------------------
    // NonFocusComboBox: ComboBox sin indicador de foco
    // ---------------------------------------------------------------
    public class NonFocusComboBox : ComboBox
    {
        public NonFocusComboBox()
        {
            // Not selectable and out of the tab order, so the control can only get focus through a
            // mouse click.
            this.SetStyle(ControlStyles.Selectable, false);
            this.TabStop = false;
        }

        // Nunca mostrar los cues de foco (el punteado azul)
        protected override bool ShowFocusCues => false;

        // Consumir TODOS los eventos de teclado para que nunca cambien la seleccion
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Base handling is skipped on purpose, so arrow keys, letters and Enter never change
            // the selected item.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        // Al cerrar el dropdown, liberar el foco del control
        protected override void OnSelectionChangeCommitted(EventArgs e)
        {
            base.OnSelectionChangeCommitted(e);
            // Clearing ActiveControl moves focus off the control after a mouse pick, so no focus
            // state lingers on it.
            Form f = this.FindForm();
            if (f != null) f.ActiveControl = null;
        }

        /// <summary>
        /// Also runs when the list closes without a new choice, so focus is released either way.
        /// </summary>
        protected override void OnDropDownClosed(EventArgs e)
        {
            base.OnDropDownClosed(e);
            Form f = this.FindForm();
            if (f != null) f.ActiveControl = null;
        }
    }
}
