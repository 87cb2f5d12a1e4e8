namespace QuasaRo.Installation.RegisterIdpInCore
{
    partial class ConfigPage
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblIdpBaseUrlHelpText = new System.Windows.Forms.Label();
            this.tbIdpBaseUrl = new System.Windows.Forms.TextBox();
            this.lblIdpBaseUrl = new System.Windows.Forms.Label();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.cbCoreInstances = new System.Windows.Forms.ComboBox();
            this.lblCoreInstance = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // lblIdpBaseUrlHelpText
            // 
            this.lblIdpBaseUrlHelpText.AutoSize = true;
            this.lblIdpBaseUrlHelpText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblIdpBaseUrlHelpText.ForeColor = System.Drawing.Color.DimGray;
            this.lblIdpBaseUrlHelpText.Location = new System.Drawing.Point(162, 41);
            this.lblIdpBaseUrlHelpText.Name = "lblIdpBaseUrlHelpText";
            this.lblIdpBaseUrlHelpText.Size = new System.Drawing.Size(185, 13);
            this.lblIdpBaseUrlHelpText.TabIndex = 8;
            this.lblIdpBaseUrlHelpText.Text = "ex: http://mysite.com/QuasaRoIdp/";
            // 
            // tbIdpBaseUrl
            // 
            this.tbIdpBaseUrl.Location = new System.Drawing.Point(165, 18);
            this.tbIdpBaseUrl.Name = "tbIdpBaseUrl";
            this.tbIdpBaseUrl.Size = new System.Drawing.Size(387, 20);
            this.tbIdpBaseUrl.TabIndex = 7;
            // 
            // lblIdpBaseUrl
            // 
            this.lblIdpBaseUrl.AutoSize = true;
            this.lblIdpBaseUrl.Location = new System.Drawing.Point(19, 21);
            this.lblIdpBaseUrl.Name = "lblIdpBaseUrl";
            this.lblIdpBaseUrl.Size = new System.Drawing.Size(65, 13);
            this.lblIdpBaseUrl.TabIndex = 6;
            this.lblIdpBaseUrl.Text = "Idp base url:";
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // cbCoreInstances
            // 
            this.cbCoreInstances.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbCoreInstances.FormattingEnabled = true;
            this.cbCoreInstances.Location = new System.Drawing.Point(165, 57);
            this.cbCoreInstances.Name = "cbCoreInstances";
            this.cbCoreInstances.Size = new System.Drawing.Size(387, 21);
            this.cbCoreInstances.TabIndex = 10;
            // 
            // lblCoreInstance
            // 
            this.lblCoreInstance.AutoSize = true;
            this.lblCoreInstance.Location = new System.Drawing.Point(19, 62);
            this.lblCoreInstance.Name = "lblCoreInstance";
            this.lblCoreInstance.Size = new System.Drawing.Size(75, 13);
            this.lblCoreInstance.TabIndex = 9;
            this.lblCoreInstance.Text = "Core instance:";
            // 
            // ConfigPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.cbCoreInstances);
            this.Controls.Add(this.lblCoreInstance);
            this.Controls.Add(this.lblIdpBaseUrlHelpText);
            this.Controls.Add(this.tbIdpBaseUrl);
            this.Controls.Add(this.lblIdpBaseUrl);
            this.Name = "ConfigPage";
            this.Size = new System.Drawing.Size(594, 324);
            this.Load += new System.EventHandler(this.ConfigPageLoad);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblIdpBaseUrlHelpText;
        private System.Windows.Forms.TextBox tbIdpBaseUrl;
        private System.Windows.Forms.Label lblIdpBaseUrl;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        internal System.Windows.Forms.ComboBox cbCoreInstances;
        private System.Windows.Forms.Label lblCoreInstance;
    }
}
