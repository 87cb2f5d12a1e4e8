namespace QuasaRo.Installation.Ui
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
        protected override void Dispose( bool disposing )
        {
            if( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblSitePath = new System.Windows.Forms.Label();
            this.gpClientIdentitySettings = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtSdkUserPassword = new System.Windows.Forms.TextBox();
            this.lblSdkUserPassword = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbSitePath = new QuasaRo.Installation.Common.VersionedItemSelector();
            this.ErrorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.txtServiceUrl = new System.Windows.Forms.TextBox();
            this.lblServiceUrl = new System.Windows.Forms.Label();
            this.gpClientIdentitySettings.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ErrorProvider)).BeginInit();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            //
            // lblSitePath
            //
            this.lblSitePath.AutoSize = true;
            this.lblSitePath.Location = new System.Drawing.Point(27, 51);
            this.lblSitePath.Name = "lblSitePath";
            this.lblSitePath.Size = new System.Drawing.Size(106, 13);
            this.lblSitePath.TabIndex = 0;
            this.lblSitePath.Text = "EPi Server Site Path:";
            //
            // gpClientIdentitySettings
            //
            this.gpClientIdentitySettings.Controls.Add(this.label3);
            this.gpClientIdentitySettings.Controls.Add(this.txtSdkUserPassword);
            this.gpClientIdentitySettings.Controls.Add(this.lblSdkUserPassword);
            this.gpClientIdentitySettings.Location = new System.Drawing.Point(8, 141);
            this.gpClientIdentitySettings.Name = "gpClientIdentitySettings";
            this.gpClientIdentitySettings.Size = new System.Drawing.Size(579, 56);
            this.gpClientIdentitySettings.TabIndex = 2;
            this.gpClientIdentitySettings.TabStop = false;
            this.gpClientIdentitySettings.Text = "Api-key";
            //
            // label3
            //
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(387, 11);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(186, 44);
            this.label3.TabIndex = 2;
            this.label3.Text = "Enter the secret for the api-key needed to connect to QuasaRo.";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // txtSdkUserPassword
            //
            this.txtSdkUserPassword.Location = new System.Drawing.Point(166, 22);
            this.txtSdkUserPassword.Name = "txtSdkUserPassword";
            this.txtSdkUserPassword.Size = new System.Drawing.Size(198, 20);
            this.txtSdkUserPassword.TabIndex = 1;
            //
            // lblSdkUserPassword
            //
            this.lblSdkUserPassword.AutoSize = true;
            this.lblSdkUserPassword.Location = new System.Drawing.Point(27, 25);
            this.lblSdkUserPassword.Name = "lblSdkUserPassword";
            this.lblSdkUserPassword.Size = new System.Drawing.Size(41, 13);
            this.lblSdkUserPassword.TabIndex = 0;
            this.lblSdkUserPassword.Text = "Secret:";
            //
            // groupBox1
            //
            this.groupBox1.Controls.Add(this.cbSitePath);
            this.groupBox1.Controls.Add(this.lblSitePath);
            this.groupBox1.Location = new System.Drawing.Point(8, 4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(579, 74);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "EPi Server Site settings";
            //
            // cbSitePath
            //
            this.cbSitePath.Location = new System.Drawing.Point(166, 19);
            this.cbSitePath.Name = "cbSitePath";
            this.cbSitePath.SelectedIndex = -1;
            this.cbSitePath.SelectedItem = null;
            this.cbSitePath.Size = new System.Drawing.Size(399, 49);
            this.cbSitePath.TabIndex = 1;
            this.cbSitePath.SelectedValueChanged += new System.EventHandler(this.CbSitePathSelectedValueChanged);
            //
            // ErrorProvider
            //
            this.ErrorProvider.ContainerControl = this;
            //
            // groupBox2
            //
            this.groupBox2.Controls.Add(this.lblPort);
            this.groupBox2.Controls.Add(this.txtPort);
            this.groupBox2.Controls.Add(this.txtServiceUrl);
            this.groupBox2.Controls.Add(this.lblServiceUrl);
            this.groupBox2.Location = new System.Drawing.Point(8, 84);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(579, 51);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "QuasaRo Core Service Settings";
            //
            // lblPort
            //
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(458, 23);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(29, 13);
            this.lblPort.TabIndex = 2;
            this.lblPort.Text = "Port:";
            //
            // txtPort
            //
            this.txtPort.Location = new System.Drawing.Point(493, 20);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(63, 20);
            this.txtPort.TabIndex = 3;
            //
            // txtServiceUrl
            //
            this.txtServiceUrl.Location = new System.Drawing.Point(166, 20);
            this.txtServiceUrl.Name = "txtServiceUrl";
            this.txtServiceUrl.Size = new System.Drawing.Size(271, 20);
            this.txtServiceUrl.TabIndex = 1;
            //
            // lblServiceUrl
            //
            this.lblServiceUrl.AutoSize = true;
            this.lblServiceUrl.Location = new System.Drawing.Point(27, 20);
            this.lblServiceUrl.Name = "lblServiceUrl";
            this.lblServiceUrl.Size = new System.Drawing.Size(62, 13);
            this.lblServiceUrl.TabIndex = 0;
            this.lblServiceUrl.Text = "Service Url:";
            //
            // ConfigPage
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.gpClientIdentitySettings);
            this.Controls.Add(this.groupBox1);
            this.Name = "ConfigPage";
            this.Size = new System.Drawing.Size(600, 400);
            this.Load += new System.EventHandler(this.ConfigPageLoad);
            this.gpClientIdentitySettings.ResumeLayout(false);
            this.gpClientIdentitySettings.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ErrorProvider)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion

        protected EPiServer.Install.UI.InputValidator Validator;
        private System.Windows.Forms.Label lblSitePath;
        private System.Windows.Forms.GroupBox gpClientIdentitySettings;
        internal System.Windows.Forms.TextBox txtSdkUserPassword;
        private System.Windows.Forms.Label lblSdkUserPassword;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.ErrorProvider ErrorProvider;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label lblPort;
        internal System.Windows.Forms.TextBox txtPort;
        internal System.Windows.Forms.TextBox txtServiceUrl;
        private System.Windows.Forms.Label lblServiceUrl;
        internal QuasaRo.Installation.Common.VersionedItemSelector cbSitePath;
        private System.Windows.Forms.Label label3;
    }
}
