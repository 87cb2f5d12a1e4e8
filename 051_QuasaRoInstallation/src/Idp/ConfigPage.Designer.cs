namespace QuasaRo.Installation.Idp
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
            this.lblSitePath = new System.Windows.Forms.Label();
            this.cbSitePath = new System.Windows.Forms.ComboBox();
            this.txtIdpUrl = new System.Windows.Forms.TextBox();
            this.lblIdpUrl = new System.Windows.Forms.Label();
            this.gpQuasaRoCoreInstance = new System.Windows.Forms.GroupBox();
            this.gbEpiServerSiteSettings = new System.Windows.Forms.GroupBox();
            this.gpSDKUserSettings = new System.Windows.Forms.GroupBox();
            this.txtSdkUser = new System.Windows.Forms.TextBox();
            this.lblSDKUser = new System.Windows.Forms.Label();
            this.ErrorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.gpQuasaRoCoreInstance.SuspendLayout();
            this.gbEpiServerSiteSettings.SuspendLayout();
            this.gpSDKUserSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ErrorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // lblSitePath
            // 
            this.lblSitePath.AutoSize = true;
            this.lblSitePath.Location = new System.Drawing.Point(17, 24);
            this.lblSitePath.Name = "lblSitePath";
            this.lblSitePath.Size = new System.Drawing.Size(106, 13);
            this.lblSitePath.TabIndex = 1;
            this.lblSitePath.Text = "EPi Server Site Path:";
            // 
            // cbSitePath
            // 
            this.cbSitePath.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSitePath.FormattingEnabled = true;
            this.cbSitePath.Location = new System.Drawing.Point(163, 19);
            this.cbSitePath.Name = "cbSitePath";
            this.cbSitePath.Size = new System.Drawing.Size(387, 21);
            this.cbSitePath.TabIndex = 2;
            this.cbSitePath.SelectedValueChanged += new System.EventHandler(this.CbSitePathSelectedValueChanged);
            // 
            // txtIdpUrl
            // 
            this.txtIdpUrl.Location = new System.Drawing.Point(163, 26);
            this.txtIdpUrl.Name = "txtIdpUrl";
            this.txtIdpUrl.ReadOnly = true;
            this.txtIdpUrl.Size = new System.Drawing.Size(387, 20);
            this.txtIdpUrl.TabIndex = 3;
            // 
            // lblIdpUrl
            // 
            this.lblIdpUrl.AutoSize = true;
            this.lblIdpUrl.Location = new System.Drawing.Point(17, 29);
            this.lblIdpUrl.Name = "lblIdpUrl";
            this.lblIdpUrl.Size = new System.Drawing.Size(53, 13);
            this.lblIdpUrl.TabIndex = 2;
            this.lblIdpUrl.Text = "Url to Idp:";
            // 
            // gpQuasaRoCoreInstance
            // 
            this.gpQuasaRoCoreInstance.Controls.Add(this.txtIdpUrl);
            this.gpQuasaRoCoreInstance.Controls.Add(this.lblIdpUrl);
            this.gpQuasaRoCoreInstance.Location = new System.Drawing.Point(10, 78);
            this.gpQuasaRoCoreInstance.Name = "gpQuasaRoCoreInstance";
            this.gpQuasaRoCoreInstance.Size = new System.Drawing.Size(580, 61);
            this.gpQuasaRoCoreInstance.TabIndex = 7;
            this.gpQuasaRoCoreInstance.TabStop = false;
            this.gpQuasaRoCoreInstance.Text = "QuasaRo Settings";
            // 
            // gbEpiServerSiteSettings
            // 
            this.gbEpiServerSiteSettings.Controls.Add(this.cbSitePath);
            this.gbEpiServerSiteSettings.Controls.Add(this.lblSitePath);
            this.gbEpiServerSiteSettings.Location = new System.Drawing.Point(10, 12);
            this.gbEpiServerSiteSettings.Name = "gbEpiServerSiteSettings";
            this.gbEpiServerSiteSettings.Size = new System.Drawing.Size(579, 57);
            this.gbEpiServerSiteSettings.TabIndex = 12;
            this.gbEpiServerSiteSettings.TabStop = false;
            this.gbEpiServerSiteSettings.Text = "EPi Server Site settings";
            // 
            // gpSDKUserSettings
            // 
            this.gpSDKUserSettings.Controls.Add(this.txtSdkUser);
            this.gpSDKUserSettings.Controls.Add(this.lblSDKUser);
            this.gpSDKUserSettings.Location = new System.Drawing.Point(11, 148);
            this.gpSDKUserSettings.Name = "gpSDKUserSettings";
            this.gpSDKUserSettings.Size = new System.Drawing.Size(579, 105);
            this.gpSDKUserSettings.TabIndex = 13;
            this.gpSDKUserSettings.TabStop = false;
            this.gpSDKUserSettings.Text = "SDK User Settings";
            // 
            // txtSdkUser
            // 
            this.txtSdkUser.Location = new System.Drawing.Point(166, 29);
            this.txtSdkUser.Name = "txtSdkUser";
            this.txtSdkUser.Size = new System.Drawing.Size(198, 20);
            this.txtSdkUser.TabIndex = 12;
            // 
            // lblSDKUser
            // 
            this.lblSDKUser.AutoSize = true;
            this.lblSDKUser.Location = new System.Drawing.Point(27, 32);
            this.lblSDKUser.Name = "lblSDKUser";
            this.lblSDKUser.Size = new System.Drawing.Size(57, 13);
            this.lblSDKUser.TabIndex = 4;
            this.lblSDKUser.Text = "SDK User:";
            // 
            // ErrorProvider
            // 
            this.ErrorProvider.ContainerControl = this;
            // 
            // ConfigPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.gpSDKUserSettings);
            this.Controls.Add(this.gbEpiServerSiteSettings);
            this.Controls.Add(this.gpQuasaRoCoreInstance);
            this.Name = "ConfigPage";
            this.Size = new System.Drawing.Size(600, 400);
            this.Load += new System.EventHandler(this.ConfigPageLoad);
            this.gpQuasaRoCoreInstance.ResumeLayout(false);
            this.gpQuasaRoCoreInstance.PerformLayout();
            this.gbEpiServerSiteSettings.ResumeLayout(false);
            this.gbEpiServerSiteSettings.PerformLayout();
            this.gpSDKUserSettings.ResumeLayout(false);
            this.gpSDKUserSettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ErrorProvider)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label lblSitePath;
        internal System.Windows.Forms.ComboBox cbSitePath;
        internal System.Windows.Forms.TextBox txtIdpUrl;
        private System.Windows.Forms.Label lblIdpUrl;
        private System.Windows.Forms.GroupBox gpQuasaRoCoreInstance;
        private System.Windows.Forms.GroupBox gbEpiServerSiteSettings;
        private System.Windows.Forms.GroupBox gpSDKUserSettings;
        internal System.Windows.Forms.TextBox txtSdkUser;
        private System.Windows.Forms.Label lblSDKUser;
        private System.Windows.Forms.ErrorProvider ErrorProvider;
    }
}
