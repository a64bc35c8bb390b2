namespace VelmeRa
{
    partial class FormReproductorAudio
    {
        /// <summary>
        /// Variable del diseñador necesaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben eliminar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnPlayPause = new System.Windows.Forms.Button();
            this.trackBarSeek = new System.Windows.Forms.TrackBar();
            this.trackBarVolumen = new System.Windows.Forms.TrackBar();
            this.lblTiempo = new System.Windows.Forms.Label();
            this.timerAudio = new System.Windows.Forms.Timer(this.components);
            this.labelVolumen = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarSeek)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarVolumen)).BeginInit();
            this.SuspendLayout();
            // 
            // btnPlayPause
            // 
            this.btnPlayPause.Location = new System.Drawing.Point(12, 12);
            this.btnPlayPause.Name = "btnPlayPause";
            this.btnPlayPause.Size = new System.Drawing.Size(75, 23);
            this.btnPlayPause.TabIndex = 0;
            this.btnPlayPause.Text = "Pause";
            this.btnPlayPause.UseVisualStyleBackColor = true;
            this.btnPlayPause.Click += new System.EventHandler(this.btnPlayPause_Click);
            // 
            // trackBarSeek
            // 
            this.trackBarSeek.Location = new System.Drawing.Point(93, 12);
            this.trackBarSeek.Name = "trackBarSeek";
            this.trackBarSeek.Size = new System.Drawing.Size(250, 45);
            this.trackBarSeek.TabIndex = 1;
            this.trackBarSeek.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBarSeek.MouseDown += new System.Windows.Forms.MouseEventHandler(this.trackBarSeek_MouseDown);
            this.trackBarSeek.MouseUp += new System.Windows.Forms.MouseEventHandler(this.trackBarSeek_MouseUp);
            // 
            // lblTiempo
            // 
            this.lblTiempo.AutoSize = true;
            this.lblTiempo.Location = new System.Drawing.Point(349, 17);
            this.lblTiempo.Name = "lblTiempo";
            this.lblTiempo.Size = new System.Drawing.Size(34, 13);
            this.lblTiempo.TabIndex = 2;
            this.lblTiempo.Text = "00:00";
            // 
            // trackBarVolumen
            // 
            this.trackBarVolumen.Location = new System.Drawing.Point(93, 63);
            this.trackBarVolumen.Maximum = 1000;
            this.trackBarVolumen.Name = "trackBarVolumen";
            this.trackBarVolumen.Size = new System.Drawing.Size(150, 45);
            this.trackBarVolumen.TabIndex = 3;
            this.trackBarVolumen.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBarVolumen.Value = 1000;
            this.trackBarVolumen.Scroll += new System.EventHandler(this.trackBarVolumen_Scroll);
            // 
            // labelVolumen
            // 
            this.labelVolumen.AutoSize = true;
            this.labelVolumen.Location = new System.Drawing.Point(39, 63);
            this.labelVolumen.Name = "labelVolumen";
            this.labelVolumen.Size = new System.Drawing.Size(48, 13);
            this.labelVolumen.TabIndex = 4;
            this.labelVolumen.Text = "Volumen";
            // 
            // timerAudio
            // 
            this.timerAudio.Interval = 100;
            this.timerAudio.Tick += new System.EventHandler(this.timerAudio_Tick);
            // 
            // FormReproductorAudio
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 110);
            this.Controls.Add(this.labelVolumen);
            this.Controls.Add(this.trackBarVolumen);
            this.Controls.Add(this.lblTiempo);
            this.Controls.Add(this.trackBarSeek);
            this.Controls.Add(this.btnPlayPause);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "FormReproductorAudio";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Reproductor de Audio VelmeRa";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormReproductorAudio_FormClosing);
            this.Load += new System.EventHandler(this.FormReproductorAudio_Load);
            ((System.ComponentModel.ISupportInitialize)(this.trackBarSeek)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarVolumen)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button btnPlayPause;
        private System.Windows.Forms.TrackBar trackBarSeek;
        private System.Windows.Forms.TrackBar trackBarVolumen;
        private System.Windows.Forms.Label lblTiempo;
        private System.Windows.Forms.Timer timerAudio;
        private System.Windows.Forms.Label labelVolumen;
    }
}
