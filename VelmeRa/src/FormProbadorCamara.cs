/*
 * Shows a live video preview inside the form's picture box through a native capture window from
 * avicap32. On Load a child capture window sized to the picture box is created, the first driver
 * index from 0 to 9 that accepts a connect is used, and scaled preview is switched on. On
 * FormClosing, or when no driver is found, the driver is disconnected. The handle hWndC is the
 * state the two paths share.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelmeRa
{
    public partial class FormProbadorCamara : Form
    {
        /// <summary>
        /// Zero until a capture window is created and again after DetenerCamara, which uses it as
        /// its guard.
        /// </summary>
        private IntPtr hWndC = IntPtr.Zero;

        private const int WM_USER = 0x400;
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        /// <summary>
        /// Capture messages are offsets from WM_USER, so WM_CAP_DRIVER_CONNECT is 0x400 + 10 =
        /// 0x40A.
        /// </summary>
        private const int WM_CAP_START = WM_USER;
        private const int WM_CAP_DRIVER_CONNECT = WM_CAP_START + 10;
        private const int WM_CAP_DRIVER_DISCONNECT = WM_CAP_START + 11;
        private const int WM_CAP_SET_PREVIEW = WM_CAP_START + 50;
        private const int WM_CAP_SET_PREVIEWRATE = WM_CAP_START + 52;
        private const int WM_CAP_SET_SCALE = WM_CAP_START + 53;

        [DllImport("user32", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        [DllImport("avicap32.dll", EntryPoint = "capCreateCaptureWindowA")]
        public static extern IntPtr capCreateCaptureWindowA(string lpszWindowName, int dwStyle, int X, int Y, int nWidth, int nHeight, IntPtr hwndParent, int nID);

        public FormProbadorCamara()
        {
            InitializeComponent();
        }

        private void FormProbadorCamara_Load(object sender, EventArgs e)
        {
            IniciarCamara();
        }

        private void FormProbadorCamara_FormClosing(object sender, FormClosingEventArgs e)
        {
            DetenerCamara();
        }

        private void IniciarCamara()
        {
            try
            {
                // Crear la ventana nativa de captura
                hWndC = capCreateCaptureWindowA("Visor de Camara", WS_VISIBLE | WS_CHILD, 0, 0, pictureBoxCamara.Width, pictureBoxCamara.Height, pictureBoxCamara.Handle, 0);
                
                // A zero handle means creation failed; then nothing more is sent and no message is
                // shown.
                if (hWndC != IntPtr.Zero)
                {
                    // Conectar al primer driver disponible (0 a 9)
                    bool driverFound = false;
                    // Indices are tried in order and SendMessage returns nonzero on a successful
                    // connect, so the first index that answers is kept and later ones are not
                    // tried.
                    for (int i = 0; i < 10; i++)
                    {
                        if (SendMessage(hWndC, WM_CAP_DRIVER_CONNECT, i, 0) != 0)
                        {
                            driverFound = true;
                            break;
                        }
                    }

                    if (driverFound)
                    {
                        // Escalar la vista previa al área asignada
                        SendMessage(hWndC, WM_CAP_SET_SCALE, 1, 0);
                        // Intervalo de vista previa de 30 ms
                        SendMessage(hWndC, WM_CAP_SET_PREVIEWRATE, 30, 0);
                        // Activar modo vista previa
                        SendMessage(hWndC, WM_CAP_SET_PREVIEW, 1, 0);
                    }
                    else
                    {
                        MessageBox.Show("No se detectó ninguna cámara de video disponible. (Posibles sensores IR ignorados).", "Cámara no encontrada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Clears the handle here, so the close later finds zero and sends nothing.
                        DetenerCamara();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions such as a DLL that cannot be loaded are shown to the user, and hWndC
                // keeps whatever value it had.
                MessageBox.Show("Error al iniciar la camara: " + ex.Message, "Error Nativo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void DetenerCamara()
        {
            if (hWndC != IntPtr.Zero)
            {
                SendMessage(hWndC, WM_CAP_DRIVER_DISCONNECT, 0, 0);
                hWndC = IntPtr.Zero;
            }
        }
    }
}
