using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace ConvertLineTypes
{
    public class GetLineTypeDialog : System.Windows.Forms.Form
    {
        private IContainer components = null;
        private System.Windows.Forms.Label lblFile;
        private System.Windows.Forms.ListView lstLtypes;
        private System.Windows.Forms.ColumnHeader Nom;
        private System.Windows.Forms.ColumnHeader Descr;
        private System.Windows.Forms.Button cmdOk;
        private System.Windows.Forms.Button cmdCancel;
        private string m_ltype = string.Empty;

        public GetLineTypeDialog()
        {
            this.InitializeComponent();
            string filename = ConvLinesDialog.Filename;
            Dictionary<string, string> lineTypes = ConvLinesDialog.LineTypes;
            this.lblFile.Text = filename;
            foreach (KeyValuePair<string, string> keyValuePair in lineTypes)
            {
                ListViewItem listViewItem = new ListViewItem(new string[2] { keyValuePair.Key, keyValuePair.Value });
                this.lstLtypes.Items.Add(listViewItem);
            }
        }

        private void lstLtypes_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.lstLtypes.SelectedItems.Count == 0)
                return;
            this.m_ltype = this.lstLtypes.SelectedItems[0].Text;
        }

        private void cmdOk_Click(object sender, EventArgs e)
        {
            ConvLinesDialog.LineType = this.m_ltype;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(GetLineTypeDialog));
            
            this.lblFile = new System.Windows.Forms.Label();
            this.lstLtypes = new System.Windows.Forms.ListView();
            this.Nom = new System.Windows.Forms.ColumnHeader();
            this.Descr = new System.Windows.Forms.ColumnHeader();
            this.cmdOk = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            
            componentResourceManager.ApplyResources(this.lblFile, "lblFile");
            this.lblFile.Name = "lblFile";
            
            componentResourceManager.ApplyResources(this.lstLtypes, "lstLtypes");
            this.lstLtypes.Columns.AddRange(new ColumnHeader[2]
            {
        this.Nom,
        this.Descr
            });
            this.lstLtypes.MultiSelect = false;
            this.lstLtypes.Name = "lstLtypes";
            this.lstLtypes.UseCompatibleStateImageBehavior = false;
            this.lstLtypes.View = System.Windows.Forms.View.Details;
            this.lstLtypes.SelectedIndexChanged += (new EventHandler(this.lstLtypes_SelectedIndexChanged));
            componentResourceManager.ApplyResources(this.Nom, "Nom");
            componentResourceManager.ApplyResources(this.Descr, "Descr");
            
            componentResourceManager.ApplyResources(this.cmdOk, "cmdOk");
            this.cmdOk.DialogResult = DialogResult.OK;
            this.cmdOk.Name = "cmdOk";
            this.cmdOk.UseVisualStyleBackColor = true;
            this.cmdOk.Click += (new EventHandler(this.cmdOk_Click));
            componentResourceManager.ApplyResources(this.cmdCancel, "cmdCancel");
            this.cmdCancel.DialogResult = DialogResult.Cancel;
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            componentResourceManager.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cmdCancel;
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdOk);
            this.Controls.Add(this.lstLtypes);
            this.Controls.Add(this.lblFile);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GetLineTypeDialog";
            this.ShowIcon = false;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
