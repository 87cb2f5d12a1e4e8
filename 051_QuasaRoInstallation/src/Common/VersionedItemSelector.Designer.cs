namespace QuasaRo.Installation.Common
{
    partial class VersionedItemSelector
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ComboBox cbItems;
        private System.Windows.Forms.Label labAction;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.cbItems = new System.Windows.Forms.ComboBox();
            this.labAction = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // cbItems
            // 
            this.cbItems.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.cbItems.FormattingEnabled = true;
            this.cbItems.Location = new System.Drawing.Point(0, 22);
            this.cbItems.Name = "cbItems";
            this.cbItems.Size = new System.Drawing.Size(399, 21);
            this.cbItems.TabIndex = 0;
            this.cbItems.SelectedIndexChanged += new System.EventHandler(this.cbItems_SelectedIndexChanged);
            // 
            // labAction
            // 
            this.labAction.AutoSize = true;
            this.labAction.Location = new System.Drawing.Point(-3, 6);
            this.labAction.Name = "labAction";
            this.labAction.Size = new System.Drawing.Size(21, 13);
            this.labAction.TabIndex = 1;
            this.labAction.Text = "lab";
            // 
            // VersionedItemSelector
            // 
            this.Controls.Add(this.labAction);
            this.Controls.Add(this.cbItems);
            this.Name = "VersionedItemSelector";
            this.Size = new System.Drawing.Size(399, 43);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
