namespace QuasaRo.Installation.RegisterCoreInIdp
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
            this.lblCoreBaseUrl = new System.Windows.Forms.Label();
            this.tbCoreBaseUrl = new System.Windows.Forms.TextBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.cbSitePath = new System.Windows.Forms.ComboBox();
            this.lblSitePath = new System.Windows.Forms.Label();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.lblHelpText = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // lblCoreBaseUrl
            // 
            this.lblCoreBaseUrl.AutoSize = true;
            this.lblCoreBaseUrl.Location = new System.Drawing.Point(30, 54);
            this.lblCoreBaseUrl.Name = "lblCoreBaseUrl";
            this.lblCoreBaseUrl.Size = new System.Drawing.Size(72, 13);
            this.lblCoreBaseUrl.TabIndex = 3;
            this.lblCoreBaseUrl.Text = "Core base url:";
            // 
            // tbCoreBaseUrl
            // 
            this.tbCoreBaseUrl.Location = new System.Drawing.Point(176, 51);
            this.tbCoreBaseUrl.Name = "tbCoreBaseUrl";
            this.tbCoreBaseUrl.Size = new System.Drawing.Size(387, 20);
            this.tbCoreBaseUrl.TabIndex = 4;
            this.toolTip1.SetToolTip(this.tbCoreBaseUrl, "Enter the base url to the core service (for instance https://mysite.com:9901/");
            // 
            // cbSitePath
            // 
            this.cbSitePath.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSitePath.FormattingEnabled = true;
            this.cbSitePath.Location = new System.Drawing.Point(176, 24);
            this.cbSitePath.Name = "cbSitePath";
            this.cbSitePath.Size = new System.Drawing.Size(387, 21);
            this.cbSitePath.TabIndex = 2;
            this.toolTip1.SetToolTip(this.cbSitePath, "Select the site hosting the QuasaRo.Idp where the core instance should be reg" +
        "istered");
            // 
            // lblSitePath
            // 
            this.lblSitePath.AutoSize = true;
            this.lblSitePath.Location = new System.Drawing.Point(30, 29);
            this.lblSitePath.Name = "lblSitePath";
            this.lblSitePath.Size = new System.Drawing.Size(106, 13);
            this.lblSitePath.TabIndex = 1;
            this.lblSitePath.Text = "EPi Server Site Path:";
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // lblHelpText
            // 
            this.lblHelpText.AutoSize = true;
            this.lblHelpText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblHelpText.ForeColor = System.Drawing.Color.DimGray;
            this.lblHelpText.Location = new System.Drawing.Point(173, 74);
            this.lblHelpText.Name = "lblHelpText";
            this.lblHelpText.Size = new System.Drawing.Size(144, 13);
            this.lblHelpText.TabIndex = 5;
            this.lblHelpText.Text = "ex: https://mysite.com:9901/";
            // 
            // ConfigPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblHelpText);
            this.Controls.Add(this.cbSitePath);
            this.Controls.Add(this.lblSitePath);
            this.Controls.Add(this.tbCoreBaseUrl);
            this.Controls.Add(this.lblCoreBaseUrl);
            this.Name = "ConfigPage";
            this.Size = new System.Drawing.Size(593, 244);
            this.Load += new System.EventHandler(this.ConfigPageLoad);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblCoreBaseUrl;
        private System.Windows.Forms.TextBox tbCoreBaseUrl;
        private System.Windows.Forms.ToolTip toolTip1;
        internal System.Windows.Forms.ComboBox cbSitePath;
        private System.Windows.Forms.Label lblSitePath;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private System.Windows.Forms.Label lblHelpText;
    }
}
