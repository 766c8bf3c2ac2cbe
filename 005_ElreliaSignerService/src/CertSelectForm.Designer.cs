namespace Elrelia.Signer.Service
{
    partial class CertSelectForm
    {
        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CertSelectForm));
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.token_Panel = new System.Windows.Forms.Panel();
            this.token_cert_txt = new System.Windows.Forms.TextBox();
            this.label22 = new System.Windows.Forms.Label();
            this.button14 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.groupBox3.SuspendLayout();
            this.token_Panel.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.token_Panel);
            this.groupBox3.Location = new System.Drawing.Point(12, 12);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(515, 57);
            this.groupBox3.TabIndex = 28;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Certificate";
            // 
            // token_Panel
            // 
            this.token_Panel.Controls.Add(this.token_cert_txt);
            this.token_Panel.Controls.Add(this.label22);
            this.token_Panel.Controls.Add(this.button14);
            this.token_Panel.Location = new System.Drawing.Point(6, 19);
            this.token_Panel.Name = "token_Panel";
            this.token_Panel.Size = new System.Drawing.Size(506, 27);
            this.token_Panel.TabIndex = 32;
            // 
            // token_cert_txt
            // 
            this.token_cert_txt.Enabled = false;
            this.token_cert_txt.Location = new System.Drawing.Point(63, 3);
            this.token_cert_txt.Name = "token_cert_txt";
            this.token_cert_txt.Size = new System.Drawing.Size(360, 20);
            this.token_cert_txt.TabIndex = 26;
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(3, 6);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(54, 13);
            this.label22.TabIndex = 29;
            this.label22.Text = "Certificate";
            // 
            // button14
            // 
            this.button14.Location = new System.Drawing.Point(429, 3);
            this.button14.Name = "button14";
            this.button14.Size = new System.Drawing.Size(74, 20);
            this.button14.TabIndex = 27;
            this.button14.Text = "Search";
            this.button14.UseVisualStyleBackColor = true;
            this.button14.Click += new System.EventHandler(this.ButtonClickSearchToken);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(447, 78);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(74, 23);
            this.button3.TabIndex = 31;
            this.button3.Text = "Continue";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.ButtonClickContinue);
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(15, 83);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(108, 13);
            this.linkLabel1.TabIndex = 32;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Change configuration";
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // CertSelectForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(543, 110);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.groupBox3);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CertSelectForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Sign";
            this.groupBox3.ResumeLayout(false);
            this.token_Panel.ResumeLayout(false);
            this.token_Panel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Variable del diseñador necesaria.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Limpiar los recursos que se estén utilizando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben eliminar; false en caso contrario, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Panel token_Panel;
        private System.Windows.Forms.TextBox token_cert_txt;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.Button button14;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.LinkLabel linkLabel1;
        #endregion
    }
}
