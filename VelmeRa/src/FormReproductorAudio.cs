/*
 * Plays an MP3 through the Windows MCI string interface under the alias "cancion", with play and
 * pause, seeking and volume controls. The constructor picks a folder, falling back to
 * ApplicationData\Obvero\VelmeRa when the given one is empty or missing, and if cancion.mp3 is
 * absent there it writes the file from an embedded resource. Load opens and starts the song, sets
 * the seek range from its length and starts the timer that moves the seek bar. isPlaying records
 * the pause state and isDragging keeps the timer from moving the thumb while the user drags it.
 * FormClosing stops the timer, then stops and closes the alias.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace VelmeRa
{
    public partial class FormReproductorAudio : Form
    {
        /// <summary>
        /// When a reply is wanted, MCI writes its text into the StringBuilder up to the given
        /// length; the return codes are not read anywhere in this file.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "mciSendString")] private static extern long mciSendString(string strCommand, StringBuilder strReturn, int iReturnLength, IntPtr hwndCallback);
        private string mp3Path;
        /// <summary>
        /// Flipped by the button; the timer and the seek handler read it to decide whether to poll
        /// or resume.
        /// </summary>
        private bool isPlaying = false;
        /// <summary>
        /// True between MouseDown and MouseUp on the seek bar.
        /// </summary>
        private bool isDragging = false;

        public FormReproductorAudio(string rutaBase)
        {
            InitializeComponent();
            try
            {
                // A null, empty or nonexistent path falls back; CreateDirectory does nothing if
                // the folder already exists.
                if (string.IsNullOrEmpty(rutaBase) || !Directory.Exists(rutaBase))
                {
                    rutaBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obvero", "VelmeRa");
                    Directory.CreateDirectory(rutaBase);
                }
            }
            catch { }
            mp3Path = Path.Combine(rutaBase, "cancion.mp3");
            
            // Extraer el archivo embebido del ejecutable si no existe en disco
            if (!File.Exists(mp3Path))
            {
                try
                {
                    Assembly self = Assembly.GetExecutingAssembly();
                    string resName = null;
                    // Matching by suffix, ignoring case, lets any prefix in front of the resource
                    // name pass, and the first match wins.
                    foreach(string r in self.GetManifestResourceNames())
                    {
                        if (r.EndsWith("cancion.mp3", StringComparison.OrdinalIgnoreCase))
                        {
                            resName = r;
                            break;
                        }
                    }
                    if (resName != null)
                    {
                        using (Stream s = self.GetManifestResourceStream(resName))
                        {
                            if (s != null)
                            {
                                // FileMode.Create truncates any file already at the path.
                                using (FileStream fs = new FileStream(mp3Path, FileMode.Create, FileAccess.Write))
                                {
                                    s.CopyTo(fs);
                                }
                            }
                        }
                    }
                }
                // A partial file is removed, so the next window extracts the song again.
                catch { try { File.Delete(mp3Path); } catch { } }
            }
        }

        private void FormReproductorAudio_Load(object sender, EventArgs e)
        {
            try
            {
                // Closing first frees the alias in case an earlier open left it in use, so the
                // open that follows can take it.
                mciSendString("close cancion", null, 0, IntPtr.Zero);
                // The path is quoted so spaces in it survive the command parsing.
                mciSendString("open \"" + mp3Path + "\" type mpegvideo alias cancion", null, 0, IntPtr.Zero);
                mciSendString("play cancion", null, 0, IntPtr.Zero);
                isPlaying = true;
                btnPlayPause.Text = "Pause";

                StringBuilder lengthSb = new StringBuilder(128);
                // If the reply is not an integer the seek bar keeps its current maximum; a reply
                // of "215000" gives a maximum of 215000.
                mciSendString("status cancion length", lengthSb, 128, IntPtr.Zero);
                if (int.TryParse(lengthSb.ToString(), out int totalMs))
                {
                    trackBarSeek.Maximum = totalMs;
                }

                // Configurar volumen inicial
                trackBarVolumen.Value = 1000;
                // 1000 is the top of the 0 to 1000 range the volume bar uses.
                mciSendString("setaudio cancion volume to 1000", null, 0, IntPtr.Zero);

                timerAudio.Start();
            }
            catch(Exception ex)
            {
                MessageBox.Show("Error al cargar audio: " + ex.Message, "Error de Audio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void btnPlayPause_Click(object sender, EventArgs e)
        {
            if (isPlaying)
            {
                mciSendString("pause cancion", null, 0, IntPtr.Zero);
                btnPlayPause.Text = "Play";
            }
            else
            {
                mciSendString("play cancion", null, 0, IntPtr.Zero);
                btnPlayPause.Text = "Pause";
            }
            isPlaying = !isPlaying;
        }

        private void trackBarVolumen_Scroll(object sender, EventArgs e)
        {
            // The bar value goes straight into the command, so 500 sends "setaudio cancion volume
            // to 500".
            mciSendString($"setaudio cancion volume to {trackBarVolumen.Value}", null, 0, IntPtr.Zero);
        }

        private void timerAudio_Tick(object sender, EventArgs e)
        {
            if (!isDragging && isPlaying)
            {
                StringBuilder posSb = new StringBuilder(128);
                mciSendString("status cancion position", posSb, 128, IntPtr.Zero);
                // Setting Value above Maximum would throw, so such positions are skipped; this
                // also covers a length that could not be read.
                if (int.TryParse(posSb.ToString(), out int posMs) && posMs <= trackBarSeek.Maximum)
                {
                    trackBarSeek.Value = posMs;
                    // 83500 ms shows as "01:23"; only minutes and seconds are shown.
                    lblTiempo.Text = TimeSpan.FromMilliseconds(posMs).ToString(@"mm\:ss");
                }
            }
        }

        private void trackBarSeek_MouseDown(object sender, MouseEventArgs e)
        {
            isDragging = true;
        }

        private void trackBarSeek_MouseUp(object sender, MouseEventArgs e)
        {
            // Play is sent again only when isPlaying is true, so a paused song stays paused at the
            // new position.
            mciSendString($"seek cancion to {trackBarSeek.Value}", null, 0, IntPtr.Zero);
            if (isPlaying)
            {
                mciSendString("play cancion", null, 0, IntPtr.Zero);
            }
            isDragging = false;
        }

        private void FormReproductorAudio_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer stops first so no tick queries the alias after it is closed.
            timerAudio.Stop();
            mciSendString("stop cancion", null, 0, IntPtr.Zero);
            mciSendString("close cancion", null, 0, IntPtr.Zero);
        }
    }
}
