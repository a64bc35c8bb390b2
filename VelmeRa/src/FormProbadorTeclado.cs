/*
 * Shows a dark on-screen keyboard of flat buttons and colors each one as its physical key is
 * pressed and released, using key events delivered by the native Teclado.dll. The constructor
 * builds every button from a row table and stores it in _teclasButtons under its lowercase id, and
 * ActualizarLayout then relabels the keys that differ between the English and Spanish layouts. On
 * Load the form hands _keyHandler to IniciarPruebaTeclado, and on FormClosing it calls
 * DetenerPruebaTeclado. Each callback is posted to the UI thread. There, ObtenerIdBoton turns the
 * virtual-key code into a button id for the layout chosen in cmbLayout, and the matching button
 * turns blue while held and green once released.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelmeRa
{
    public class FormProbadorTeclado : Form
    {
        /// <summary>
        /// Signature the native library calls back with: a Windows virtual-key code and whether the
        /// key went down (true) or up (false). StdCall here must match the calling convention of
        /// both imports below.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void KeyCallback(int vkCode, bool isDown);

        /// <summary>
        /// Called once on Load with _keyHandler, so the function pointer it receives must stay
        /// usable until DetenerPruebaTeclado runs on FormClosing.
        /// </summary>
        [DllImport("Teclado.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void IniciarPruebaTeclado(KeyCallback callback);

        [DllImport("Teclado.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void DetenerPruebaTeclado();

        /// <summary>
        /// Holds the delegate passed to native code. Keeping it in a field keeps it reachable,
        /// because a delegate referenced only by unmanaged code can be garbage-collected and leave
        /// the native side with a dangling function pointer.
        /// </summary>
        private KeyCallback _keyHandler;
        /// <summary>
        /// Maps lowercase key ids such as "key_f1" to their buttons. The comparer already ignores
        /// case and callers also lowercase ids, so either spelling finds the same entry.
        /// </summary>
        private Dictionary<string, Button> _teclasButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        private NonFocusComboBox cmbLayout;
        private System.ComponentModel.IContainer components;

        public FormProbadorTeclado()
        {
            InitializeComponent();
            _keyHandler = new KeyCallback(AlProcesarTecla);

            this.KeyPreview = true;

            this.Load += FormProbadorTeclado_Load;
            this.FormClosing += FormProbadorTeclado_FormClosing;

            // Forzamos el color de fondo oscuro inmediatamente
            this.BackColor = Color.FromArgb(30, 30, 30);

            // Aumentamos el ancho y alto para evitar recortes
            this.ClientSize = new Size(1100, 360);

            // SelectedIndex 1 (Spanish) is set inside the initializer, before the
            // SelectedIndexChanged handler is attached a few lines below, so no layout update
            // fires during construction.
            cmbLayout = new NonFocusComboBox
            {
                Items = { "Inglés (US)", "Español (ES/LATAM)" },
                SelectedIndex = 1,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(20, 5),
                Width = 160,
                BackColor = Color.FromArgb(45, 45, 48),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // Index 0 means English and any other index means Spanish, the same rule
            // AlProcesarTecla uses. Clearing ActiveControl after a choice takes focus off the
            // combo, so keys pressed during the test are not left going to it.
            cmbLayout.SelectedIndexChanged += (s, e) => {
                ActualizarLayout(cmbLayout.SelectedIndex == 0 ? "EN" : "ES");
                this.ActiveControl = null;
            };
            this.Controls.Add(cmbLayout);

            // The buttons must exist before ActualizarLayout runs, because it only relabels ids
            // already in _teclasButtons and silently skips any it cannot find.
            ConstruirTecladoInicial();
            ActualizarLayout("ES");
        }

        /// <summary>
        /// Lays out the keys in absolute pixels from the rows table. Each tuple is (id, label,
        /// width in keys, gap before in keys, height in rows). The id becomes both the dictionary
        /// key and, with a "btn_" prefix, the button name.
        /// </summary>
        private void ConstruirTecladoInicial()
        {
            int keySize = 40;
            int spacing = 5;

            // Rows run top to bottom: function keys, digits, the three letter rows and the bottom
            // modifier row, with navigation and keypad keys at the right end of most rows. Labels
            // here are the Spanish ones, which matches the initial combo choice.
            var rows = new[]
            {
                new[] { ("Key_Esc", "Esc", 1.0, 0.0, 1), ("Key_F1", "F1", 1.0, 1.0, 1), ("Key_F2", "F2", 1.0, 0, 1), ("Key_F3", "F3", 1.0, 0, 1), ("Key_F4", "F4", 1.0, 0, 1), ("Key_F5", "F5", 1.0, 0.5, 1), ("Key_F6", "F6", 1.0, 0, 1), ("Key_F7", "F7", 1.0, 0, 1), ("Key_F8", "F8", 1.0, 0, 1), ("Key_F9", "F9", 1.0, 0.5, 1), ("Key_F10", "F10", 1.0, 0, 1), ("Key_F11", "F11", 1.0, 0, 1), ("Key_F12", "F12", 1.0, 0, 1), ("Key_PrtSc", "PrtSc", 1.0, 0.5, 1), ("Key_Scroll", "ScrLk", 1.0, 0, 1), ("Key_Pause", "Pause", 1.0, 0, 1) },

                new[] { ("Key_OemTilde", "º", 1.0, 0, 1), ("Key_D1", "1", 1.0, 0, 1), ("Key_D2", "2", 1.0, 0, 1), ("Key_D3", "3", 1.0, 0, 1), ("Key_D4", "4", 1.0, 0, 1), ("Key_D5", "5", 1.0, 0, 1), ("Key_D6", "6", 1.0, 0, 1), ("Key_D7", "7", 1.0, 0, 1), ("Key_D8", "8", 1.0, 0, 1), ("Key_D9", "9", 1.0, 0, 1), ("Key_D0", "0", 1.0, 0, 1), ("Key_Minus", "'", 1.0, 0, 1), ("Key_Plus", "¡", 1.0, 0, 1), ("Key_Backspace", "Backspace", 2.0, 0, 1), ("Key_Insert", "Ins", 1.0, 0.5, 1), ("Key_Home", "Home", 1.0, 0, 1), ("Key_PgUp", "PgUp", 1.0, 0, 1), ("Key_NumLock", "NumLk", 1.0, 0.5, 1), ("Key_NumDivide", "/", 1.0, 0, 1), ("Key_NumMultiply", "*", 1.0, 0, 1), ("Key_NumSubtract", "-", 1.0, 0, 1) },

                new[] { ("Key_Tab", "Tab", 1.5, 0, 1), ("Key_Q", "Q", 1.0, 0, 1), ("Key_W", "W", 1.0, 0, 1), ("Key_E", "E", 1.0, 0, 1), ("Key_R", "R", 1.0, 0, 1), ("Key_T", "T", 1.0, 0, 1), ("Key_Y", "Y", 1.0, 0, 1), ("Key_U", "U", 1.0, 0, 1), ("Key_I", "I", 1.0, 0, 1), ("Key_O", "O", 1.0, 0, 1), ("Key_P", "P", 1.0, 0, 1), ("Key_BracketLeft", "`", 1.0, 0, 1), ("Key_BracketRight", "+", 1.0, 0, 1), ("Key_Backslash", "ç", 1.5, 0, 1), ("Key_Delete", "Del", 1.0, 0.5, 1), ("Key_End", "End", 1.0, 0, 1), ("Key_PgDn", "PgDn", 1.0, 0, 1), ("Key_Num7", "7", 1.0, 0.5, 1), ("Key_Num8", "8", 1.0, 0, 1), ("Key_Num9", "9", 1.0, 0, 1), ("Key_NumAdd", "+", 1.0, 0, 2) },

                new[] { ("Key_CapsLock", "Caps Lock", 1.75, 0, 1), ("Key_A", "A", 1.0, 0, 1), ("Key_S", "S", 1.0, 0, 1), ("Key_D", "D", 1.0, 0, 1), ("Key_F", "F", 1.0, 0, 1), ("Key_G", "G", 1.0, 0, 1), ("Key_H", "H", 1.0, 0, 1), ("Key_J", "J", 1.0, 0, 1), ("Key_K", "K", 1.0, 0, 1), ("Key_L", "L", 1.0, 0, 1), ("Key_Ñ", "Ñ", 1.0, 0, 1), ("Key_Quote", "´", 1.0, 0, 1), ("Key_Enter", "Enter", 2.25, 0, 1), ("Key_Num4", "4", 1.0, 4.0, 1), ("Key_Num5", "5", 1.0, 0, 1), ("Key_Num6", "6", 1.0, 0, 1) },

                new[] { ("Key_LShift", "Shift", 2.25, 0, 1), ("Key_Z", "Z", 1.0, 0, 1), ("Key_X", "X", 1.0, 0, 1), ("Key_C", "C", 1.0, 0, 1), ("Key_V", "V", 1.0, 0, 1), ("Key_B", "B", 1.0, 0, 1), ("Key_N", "N", 1.0, 0, 1), ("Key_M", "M", 1.0, 0, 1), ("Key_Comma", ",", 1.0, 0, 1), ("Key_Period", ".", 1.0, 0, 1), ("Key_Slash", "-", 1.0, 0, 1), ("Key_RShift", "Shift", 2.75, 0, 1), ("Key_Up", "↑", 1.0, 1.5, 1), ("Key_Num1", "1", 1.0, 1.5, 1), ("Key_Num2", "2", 1.0, 0, 1), ("Key_Num3", "3", 1.0, 0, 1), ("Key_NumEnter", "Ent", 1.0, 0, 2) },

                new[] { ("Key_LCtrl", "Ctrl", 1.25, 0, 1), ("Key_LWin", "Win", 1.25, 0, 1), ("Key_LAlt", "Alt", 1.25, 0, 1), ("Key_Space", "", 6.25, 0, 1), ("Key_RAlt", "Alt", 1.25, 0, 1), ("Key_RWin", "Win", 1.25, 0, 1), ("Key_Menu", "Menu", 1.25, 0, 1), ("Key_RCtrl", "Ctrl", 1.25, 0, 1), ("Key_Left", "←", 1.0, 0.5, 1), ("Key_Down", "↓", 1.0, 0, 1), ("Key_Right", "→", 1.0, 0, 1), ("Key_Num0", "0", 2.0, 0.5, 1), ("Key_NumDecimal", ".", 1.0, 0, 1) }
            };

            // Rows start at y=30 to clear the combo at y=5 and move down 45 px each. The sixth row
            // therefore sits at 255 and ends at 295, inside the 360 px client height.
            double top = 30;
            foreach (var row in rows)
            {
                double left = 20;
                foreach (var (id, texto, ancho, hueco, alto) in row)
                {
                    // Entries with zero or negative width are dropped without advancing left, so
                    // they leave no gap in the row.
                    if (ancho <= 0) continue;

                    // hueco is an empty gap before the key, measured in key units. Each unit is 45
                    // px (40 px key plus 5 px spacing), so F1 with a gap of 1.0 starts 45 px after
                    // Esc ends.
                    left += hueco * (keySize + spacing);
                    // Width includes the spacing swallowed between the units it spans. Backspace
                    // at 2.0 is 80 + 5 = 85 px, and Space at 6.25 is 250 + 26.25 = 276.25, which
                    // rounds to 276. Math.Round rounds halves to even, so Tab at 1.5 (62.5 px)
                    // becomes 62.
                    double w = ancho * keySize + (ancho - 1) * spacing;
                    // alto is the height in rows. NumAdd and NumEnter use 2, giving 85 px, and
                    // reach down into the next row. The row below must leave a gap under them:
                    // Num1 has 1.5 before it, and Num4 has 4.0 before it.
                    double h = alto * keySize + (alto - 1) * spacing;

                    var btn = new Button();
                    btn.Name = "btn_" + id;
                    btn.Text = texto;
                    // Left accumulates as a double and is only rounded here, so fractional widths
                    // do not pile up rounding error along a row.
                    btn.Location = new Point((int)Math.Round(left), (int)top);
                    btn.Size = new Size((int)Math.Round(w), (int)Math.Round(h));
                    btn.BackColor = Color.FromArgb(50, 50, 50);
                    btn.ForeColor = Color.White;
                    btn.FlatStyle = FlatStyle.Flat;
                    btn.FlatAppearance.BorderSize = 0;
                    btn.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
                    // With no tab stop, and a click that clears ActiveControl, focus stays off the
                    // buttons, so pressing Space or Enter during a test does not click a focused
                    // button.
                    btn.TabStop = false;
                    btn.Click += (s, e) => this.ActiveControl = null;

                    this.Controls.Add(btn);
                    // A repeated id would overwrite the earlier entry, leaving the first button on
                    // screen but never colored.
                    _teclasButtons[id.ToLower()] = btn;
                    // The next key starts after this width plus one spacing; left resets to 20 at
                    // the start of each row.
                    left += w + spacing;
                }
                top += keySize + spacing;
            }
        }

        /// <summary>
        /// Relabels only the keys whose printed symbol differs between layouts. "ES" selects
        /// Spanish and any other value English. Button positions and ids stay the same, and which
        /// physical key lights which button is decided separately by ObtenerIdBoton.
        /// </summary>
        private void ActualizarLayout(string layout)
        {
            if (layout == "ES")
            {
                ActualizarTextoTecla("Key_OemTilde", "º");
                ActualizarTextoTecla("Key_Minus", "'");
                ActualizarTextoTecla("Key_Plus", "¡");
                ActualizarTextoTecla("Key_BracketLeft", "`");
                ActualizarTextoTecla("Key_BracketRight", "+");
                ActualizarTextoTecla("Key_Backslash", "ç");
                ActualizarTextoTecla("Key_Ñ", "Ñ");
                ActualizarTextoTecla("Key_Quote", "´");
                ActualizarTextoTecla("Key_Slash", "-");
            }
            else
            {
                ActualizarTextoTecla("Key_OemTilde", "~");
                ActualizarTextoTecla("Key_Minus", "-");
                ActualizarTextoTecla("Key_Plus", "+");
                ActualizarTextoTecla("Key_BracketLeft", "[");
                ActualizarTextoTecla("Key_BracketRight", "]");
                ActualizarTextoTecla("Key_Backslash", "\\");
                ActualizarTextoTecla("Key_Ñ", ";");
                ActualizarTextoTecla("Key_Quote", "'");
                ActualizarTextoTecla("Key_Slash", "/");
            }
        }

        /// <summary>
        /// Unknown ids are ignored rather than throwing, so a label change for a key missing from
        /// the rows table has no effect.
        /// </summary>
        private void ActualizarTextoTecla(string keyId, string nuevoTexto)
        {
            string key = keyId.ToLower();
            if (_teclasButtons.ContainsKey(key))
            {
                _teclasButtons[key].Text = nuevoTexto;
            }
        }

        /// <summary>
        /// Resolves a virtual-key code to a button id. Codes whose key sits in the same place on
        /// both layouts are matched first, whatever the layout. Only codes left over reach the
        /// layout-specific tables under default.
        /// </summary>
        private string ObtenerIdBoton(int vkCode, string layout)
        {
            switch (vkCode)
            {
                case 0x1B: return "Key_Esc";
                case 0x70: return "Key_F1";
                case 0x71: return "Key_F2";
                case 0x72: return "Key_F3";
                case 0x73: return "Key_F4";
                case 0x74: return "Key_F5";
                case 0x75: return "Key_F6";
                case 0x76: return "Key_F7";
                case 0x77: return "Key_F8";
                case 0x78: return "Key_F9";
                case 0x79: return "Key_F10";
                case 0x7A: return "Key_F11";
                case 0x7B: return "Key_F12";
                case 0x2C: return "Key_PrtSc";
                case 0x91: return "Key_Scroll";
                case 0x13: return "Key_Pause";
                case 0x41: return "Key_A"; case 0x42: return "Key_B"; case 0x43: return "Key_C"; case 0x44: return "Key_D"; case 0x45: return "Key_E"; case 0x46: return "Key_F"; case 0x47: return "Key_G"; case 0x48: return "Key_H"; case 0x49: return "Key_I"; case 0x4A: return "Key_J"; case 0x4B: return "Key_K"; case 0x4C: return "Key_L"; case 0x4D: return "Key_M"; case 0x4E: return "Key_N"; case 0x4F: return "Key_O"; case 0x50: return "Key_P"; case 0x51: return "Key_Q"; case 0x52: return "Key_R"; case 0x53: return "Key_S"; case 0x54: return "Key_T"; case 0x55: return "Key_U"; case 0x56: return "Key_V"; case 0x57: return "Key_W"; case 0x58: return "Key_X"; case 0x59: return "Key_Y"; case 0x5A: return "Key_Z";
                case 0x30: return "Key_D0"; case 0x31: return "Key_D1"; case 0x32: return "Key_D2"; case 0x33: return "Key_D3"; case 0x34: return "Key_D4"; case 0x35: return "Key_D5"; case 0x36: return "Key_D6"; case 0x37: return "Key_D7"; case 0x38: return "Key_D8"; case 0x39: return "Key_D9";
                case 0x08: return "Key_Backspace";
                case 0x09: return "Key_Tab";
                case 0x14: return "Key_CapsLock";
                case 0x0D: return "Key_Enter";
                case 0x20: return "Key_Space";
                // The generic Shift, Ctrl and Alt codes (0x10, 0x11, 0x12) carry no side, so they
                // light the left key.
                case 0xA0: return "Key_LShift"; case 0xA1: return "Key_RShift"; case 0x10: return "Key_LShift";
                case 0xA2: return "Key_LCtrl"; case 0xA3: return "Key_RCtrl"; case 0x11: return "Key_LCtrl";
                case 0xA4: return "Key_LAlt"; case 0xA5: return "Key_RAlt"; case 0x12: return "Key_LAlt";
                case 0x5B: return "Key_LWin"; case 0x5C: return "Key_RWin"; case 0x5D: return "Key_Menu";
                case 0x2D: return "Key_Insert"; case 0x24: return "Key_Home"; case 0x21: return "Key_PgUp"; case 0x2E: return "Key_Delete"; case 0x23: return "Key_End"; case 0x22: return "Key_PgDn";
                case 0x26: return "Key_Up"; case 0x28: return "Key_Down"; case 0x25: return "Key_Left"; case 0x27: return "Key_Right";
                case 0x90: return "Key_NumLock"; case 0x6F: return "Key_NumDivide"; case 0x6A: return "Key_NumMultiply"; case 0x6D: return "Key_NumSubtract"; case 0x6B: return "Key_NumAdd";
                case 0x60: return "Key_Num0"; case 0x61: return "Key_Num1"; case 0x62: return "Key_Num2"; case 0x63: return "Key_Num3"; case 0x64: return "Key_Num4"; case 0x65: return "Key_Num5"; case 0x66: return "Key_Num6"; case 0x67: return "Key_Num7"; case 0x68: return "Key_Num8"; case 0x69: return "Key_Num9"; case 0x6E: return "Key_NumDecimal";
                case 0xBC: return "Key_Comma";
                case 0xBE: return "Key_Period";

                default:
                    // The same code can mean a different position per layout. For example, 0xC0
                    // lights Key_Ñ in Spanish but Key_OemTilde in English, so the layout is passed
                    // in rather than fixed.
                    if (layout == "ES")
                    {
                        switch (vkCode)
                        {
                            case 0xC0: return "Key_Ñ";
                            case 0xDC: return "Key_OemTilde";
                            case 0xBA: return "Key_BracketLeft";
                            case 0xDB: return "Key_Minus";
                            case 0xBB: return "Key_BracketRight";
                            case 0xDD: return "Key_Plus";
                            case 0xBD: return "Key_Slash";
                            case 0xBF: return "Key_Backslash";
                            case 0xDE: return "Key_Quote";
                            // 0xE2 has no id of its own in the rows table, so under the Spanish
                            // layout it lights the left Shift.
                            case 0xE2: return "Key_LShift";
                        }
                    }
                    else
                    {
                        switch (vkCode)
                        {
                            case 0xC0: return "Key_OemTilde";
                            case 0xBA: return "Key_Ñ";
                            case 0xDE: return "Key_Quote";
                            case 0xDB: return "Key_BracketLeft";
                            case 0xDD: return "Key_BracketRight";
                            case 0xDC: return "Key_Backslash";
                            case 0xBD: return "Key_Minus";
                            case 0xBB: return "Key_Plus";
                            case 0xBF: return "Key_Slash";
                        }
                    }
                    // Any other code becomes "Key_" plus its Keys enum name; for example, 0x2F
                    // gives "Key_Help". Such ids only match if the rows table holds them, and a
                    // value with no enum name comes out as its number.
                    return "Key_" + ((Keys)vkCode).ToString();
            }
        }

        /// <summary>
        /// Capture starts only once the form has loaded, so callbacks find the buttons already
        /// built. Focus is cleared first so that no control holds the keyboard.
        /// </summary>
        private void FormProbadorTeclado_Load(object sender, EventArgs e)
        {
            this.ActiveControl = null;
            IniciarPruebaTeclado(_keyHandler);
        }

        private void FormProbadorTeclado_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Pairs with the start call in Load. It runs on every closing attempt, including one
            // that another FormClosing handler later cancels.
            DetenerPruebaTeclado();
        }

        /// <summary>
        /// Invoked by the native library, possibly off the UI thread. BeginInvoke queues the work
        /// on the form's thread and returns at once, so buttons are only touched there. The layout
        /// is read when the queued work runs, not when the key event arrives.
        /// </summary>
        private void AlProcesarTecla(int vkCode, bool isDown)
        {
            this.BeginInvoke(new MethodInvoker(() =>
            {
                string layout = cmbLayout.SelectedIndex == 0 ? "EN" : "ES";
                string btnId = ObtenerIdBoton(vkCode, layout);
                if (_teclasButtons.TryGetValue(btnId.ToLower(), out Button btn))
                {
                    // Blue marks a held key. The green set on release stays, so keys already
                    // tested remain visible.
                    btn.BackColor = isDown ? Color.DodgerBlue : Color.SeaGreen;
                    return;
                }

                // Fallback: intentar buscar por KeyCode estándar si el Dictionary falla
                string fallbackNombre = "btn_" + ((Keys)vkCode).ToString();
                // If the id has no dictionary entry, the whole control tree is searched for a
                // control named "btn_" plus the Keys enum name, and any Button found is colored.
                // With no match, nothing changes.
                foreach (var control in this.Controls.Find(fallbackNombre, true))
                {
                    if (control is Button b)
                    {
                        b.BackColor = isDown ? Color.DodgerBlue : Color.SeaGreen;
                    }
                }
            }));
        }

        /// <summary>
        /// Disposes the designer container only when disposing is true. base.Dispose then releases
        /// the form and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup. Its 1000x350 client size is replaced by 1100x360 in the
        /// constructor, which runs after this method.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            SuspendLayout();
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1000, 350);
            Name = "FormProbadorTeclado";
            Text = "VelmeRa - Teclado Tester Pro";
            ResumeLayout(false);
        }
    }
}
