namespace UniversalAutoUpdate
{
    partial class Form1
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.totalProgress = new System.Windows.Forms.ProgressBar();
            this.fileProgress = new System.Windows.Forms.ProgressBar();
            this.dateiname = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.gesamtfortschritt = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // totalProgress
            // 
            this.totalProgress.Location = new System.Drawing.Point(12, 28);
            this.totalProgress.Name = "totalProgress";
            this.totalProgress.Size = new System.Drawing.Size(503, 23);
            this.totalProgress.TabIndex = 0;
            // 
            // fileProgress
            // 
            this.fileProgress.Location = new System.Drawing.Point(12, 73);
            this.fileProgress.Name = "fileProgress";
            this.fileProgress.Size = new System.Drawing.Size(503, 23);
            this.fileProgress.TabIndex = 1;
            // 
            // dateiname
            // 
            this.dateiname.AutoSize = true;
            this.dateiname.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dateiname.Location = new System.Drawing.Point(12, 9);
            this.dateiname.MaximumSize = new System.Drawing.Size(500, 0);
            this.dateiname.Name = "dateiname";
            this.dateiname.Size = new System.Drawing.Size(212, 16);
            this.dateiname.TabIndex = 2;
            this.dateiname.Text = "Beziehe UpdateInformationen";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(367, 110);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(148, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "(C)2013 Lorralia && Co GmbH";
            // 
            // gesamtfortschritt
            // 
            this.gesamtfortschritt.AutoSize = true;
            this.gesamtfortschritt.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gesamtfortschritt.Location = new System.Drawing.Point(9, 54);
            this.gesamtfortschritt.Name = "gesamtfortschritt";
            this.gesamtfortschritt.Size = new System.Drawing.Size(0, 16);
            this.gesamtfortschritt.TabIndex = 4;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(527, 132);
            this.ControlBox = false;
            this.Controls.Add(this.gesamtfortschritt);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.dateiname);
            this.Controls.Add(this.fileProgress);
            this.Controls.Add(this.totalProgress);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "AutoUpdate";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ProgressBar totalProgress;
        private System.Windows.Forms.ProgressBar fileProgress;
        private System.Windows.Forms.Label dateiname;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label gesamtfortschritt;


    }
}
