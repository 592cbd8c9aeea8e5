using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

using System.Drawing;
using Autodesk.AutoCAD.Internal;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ConvertLineTypes
{
    public partial class ConvLinesDialog : Form
    {
        private IContainer components = null;
        private Label lblTitle;
        internal ColumnHeader Nom;
        private ColumnHeader Descr;
        private ColumnHeader Conv;
        private ImageList imgLst;
        private Button cmdGetFile;
        private Label lblScale;
        private Button cmdConvert;
        private Button cmdCancel;
        internal TextBox txtScale;
        private GroupBox grpFile;
        private Label lblFile;
        private Button cmdExport;
        private Button cmdImport;
        private CheckBox chkScale;
        private Button cmdHelp;
        private ColumnHeader Pres;
        private ListView lstLTypes;
        private static string m_filename = string.Empty;
        private static string m_newLineType = string.Empty;
        private Dictionary<string, string> m_curLTypes = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        private static Dictionary<string, string> m_refLTypes = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        private Dictionary<string, string> m_result = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        internal static string Filename
        {
            get
            {
                return m_filename;
            }
        }

        internal static string LineType
        {
            set
            {
                m_newLineType = value;
            }
        }

        internal static Dictionary<string, string> LineTypes
        {
            get
            {
                return m_refLTypes;
            }
        }

        public ConvLinesDialog()
        {
            InitializeComponent();
        }

        private void lstLTypes_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void lstLTypes_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            Database workingDatabase = HostApplicationServices.WorkingDatabase;
            if (e.ColumnIndex == 1)
            {
                System.Drawing.Rectangle bounds = e.Bounds;
                bounds.Location = new System.Drawing.Point(0, 0);
                using (Transaction transaction = workingDatabase.TransactionManager.StartTransaction())
                {
                    LinetypeTable linetypeTable = (LinetypeTable)transaction.GetObject(workingDatabase.LinetypeTableId, OpenMode.ForRead, false);
                    string text = e.Item.Text;
                    IntPtr hbitmap = Utils.DrawLineTypePattern(linetypeTable[text], bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
                    using (System.Drawing.Image img = System.Drawing.Image.FromHbitmap(hbitmap))
                        e.Graphics.DrawImage(img, e.Bounds.Location);
                    DeleteObject(hbitmap);
                }
            }
            else
            {
                e.DrawDefault = true;
            }
        }

        private void cmdGetFile_Click(object sender, EventArgs e)
        {
            // Out of sight while the file is chosen: Hide() would end the ShowDialog of ConvLines.
            this.Opacity = 0.0;
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Choisir un fichier";
            openFileDialog.Filter = "Type de ligne (.lin)|*.lin";
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                m_filename = openFileDialog.FileName;
                this.lblFile.Text = m_filename;
                this.lstLTypes.Items.Clear();
                m_refLTypes = this.GetFileLineTypes(m_filename);
                this.IconUpdate();
            }
            this.Opacity = 1.0;
        }

        private void lstLTypes_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.lstLTypes.SelectedItems.Count == 0)
                return;
            ListViewItem selectedItem = this.lstLTypes.SelectedItems[0];
            if (new GetLineTypeDialog().ShowDialog() != DialogResult.OK)
                return;
            string text = selectedItem.Text;
            if (this.m_result.ContainsKey(text))
            {
                if (m_newLineType == string.Empty)
                {
                    this.m_result.Remove(text);
                }
                else
                {
                    this.m_result[text] = m_newLineType;
                }
            }
            else if (m_newLineType == string.Empty)
            {
                this.m_result.Remove(text);
            }
            else
            {
                this.m_result.Add(text, m_newLineType);
            }
            selectedItem.SubItems[3].Text = m_newLineType;
            this.cmdGetFile.Enabled = false;
        }

        private void cmdExport_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Conversion de type de ligne (*.cvtl)|*.cvtl";
            saveFileDialog.InitialDirectory = (string)Application.GetSystemVariable("DWGPREFIX");
            if (saveFileDialog.ShowDialog() != DialogResult.OK)
                return;
            using (StreamWriter streamWriter = new StreamWriter(saveFileDialog.FileName))
            {
                foreach (KeyValuePair<string, string> keyValuePair in this.m_result)
                    streamWriter.WriteLine(keyValuePair.Key + "," + keyValuePair.Value);
            }
        }

        private void cmdImport_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Conversion de type de ligne (*.cvtl)|*.cvtl";
            openFileDialog.InitialDirectory = (string)Application.GetSystemVariable("DWGPREFIX");
            if (openFileDialog.ShowDialog() != DialogResult.OK)
                return;
            using (StreamReader streamReader = new StreamReader(openFileDialog.FileName))
            {
                string line;
                while ((line = streamReader.ReadLine()) != null)
                {
                    int comma = line.IndexOf(',');
                    if (comma < 0)
                        continue;
                    string key = line.Substring(0, comma);
                    string newLineType = line.Substring(comma + 1);
                    if (this.m_curLTypes.ContainsKey(key) && m_refLTypes.ContainsKey(newLineType))
                    {
                        if (this.m_result.ContainsKey(key))
                        {
                            this.m_result[key] = newLineType;
                        }
                        else
                        {
                            this.m_result.Add(key, newLineType);
                        }
                        for (int index = 0; index < this.lstLTypes.Items.Count; ++index)
                        {
                            ListViewItem listViewItem = this.lstLTypes.Items[index];
                            if (listViewItem.Text.Equals(key, StringComparison.CurrentCultureIgnoreCase))
                            {
                                listViewItem.SubItems[3].Text = newLineType;
                                break;
                            }
                        }
                        this.cmdGetFile.Enabled = false;
                    }
                }
            }
        }

        private void cmdHelp_Click(object sender, EventArgs e)
        {
            try
            {
                string filename = HostApplicationServices.Current.FindFile("ConvLines_18.chm", HostApplicationServices.WorkingDatabase, FindFileHint.Default);
                System.Windows.Forms.Help.ShowHelp(this, filename);
            }
            catch
            {
                Application.ShowAlertDialog("Le fichier \"ConvLines_18.chm\" est introuvable");
            }
        }

        private void cmdConvert_Click(object sender, EventArgs e)
        {
            double factor;
            if (!double.TryParse(this.txtScale.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out factor) || factor <= 0.0)
            {
                System.Windows.Forms.MessageBox.Show("L'échelle de type de ligne doit être un nombre supérieur à 0 (ex. 0.5).", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            foreach (string lineType in this.m_result.Values)
                this.ReplaceLinetype(lineType, m_filename);
            Database workingDatabase = HostApplicationServices.WorkingDatabase;
            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                using (Transaction transaction = workingDatabase.TransactionManager.StartTransaction())
                {
                    LinetypeTable linetypeTable = (LinetypeTable)transaction.GetObject(workingDatabase.LinetypeTableId, OpenMode.ForRead);
                    LayerTable layerTable = (LayerTable)transaction.GetObject(workingDatabase.LayerTableId, OpenMode.ForRead);
                    string newLineType;
                    foreach (ObjectId layerId in layerTable)
                    {
                        LayerTableRecord layerTableRecord = (LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForRead);
                        LinetypeTableRecord linetypeTableRecord = (LinetypeTableRecord)transaction.GetObject(layerTableRecord.LinetypeObjectId, OpenMode.ForRead);
                        if (this.m_result.TryGetValue(linetypeTableRecord.Name, out newLineType))
                        {
                            layerTableRecord = (LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForWrite);
                            layerTableRecord.LinetypeObjectId = linetypeTable[newLineType];
                        }
                    }
                    BlockTable blockTable = (BlockTable)transaction.GetObject(workingDatabase.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId blockId in blockTable)
                    {
                        BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                        foreach (ObjectId entityId in blockTableRecord)
                        {
                            Entity entity = (Entity)transaction.GetObject(entityId, OpenMode.ForRead);
                            bool convert = this.m_result.TryGetValue(entity.Linetype, out newLineType);
                            if (!convert && !this.chkScale.Checked && factor == 1.0)
                                continue;
                            entity = (Entity)transaction.GetObject(entityId, OpenMode.ForWrite);
                            if (convert)
                                entity.Linetype = newLineType;
                            if (this.chkScale.Checked)
                                entity.LinetypeScale = 1.0;
                            entity.LinetypeScale *= factor;
                        }
                    }
                    transaction.Commit();
                }
            }
            this.DialogResult = DialogResult.OK;
        }

        private void ReplaceLinetype(string lineType, string filename)
        {
            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                using (ResultBuffer resultBuffer = new ResultBuffer(new TypedValue[3] { new TypedValue((int)LispDataType.Text, "gc:ReplaceLineType"), new TypedValue((int)LispDataType.Text, lineType), new TypedValue((int)LispDataType.Text, filename) }))
                    Application.Invoke(resultBuffer);
            }
        }

        private void IconUpdate()
        {
            this.lstLTypes.Items.Clear();
            foreach (KeyValuePair<string, string> keyValuePair in this.m_curLTypes)
            {
                ListViewItem listViewItem = new ListViewItem(new string[4] { keyValuePair.Key, string.Empty, keyValuePair.Value, string.Empty });
                this.lstLTypes.Items.Add(listViewItem);
                listViewItem.ImageIndex = m_refLTypes.ContainsKey(keyValuePair.Key) ? 1 : 0;
            }
        }

        private Dictionary<string, string> GetCurrentLineTypes()
        {
            Database workingDatabase = HostApplicationServices.WorkingDatabase;
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

            using (Transaction transaction = workingDatabase.TransactionManager.StartTransaction())
            {
                LinetypeTable linetypeTable = (LinetypeTable)transaction.GetObject(workingDatabase.LinetypeTableId, OpenMode.ForRead);
                foreach (ObjectId objectId in linetypeTable)
                {
                    LinetypeTableRecord linetypeTableRecord = (LinetypeTableRecord)transaction.GetObject(objectId, OpenMode.ForRead);

                    string name = linetypeTableRecord.Name;
                    if (!name.Equals("ByLayer", StringComparison.CurrentCultureIgnoreCase) && !name.Equals("ByBlock", StringComparison.CurrentCultureIgnoreCase) && (!name.Equals("Continuous", StringComparison.CurrentCultureIgnoreCase) && !Regex.IsMatch(name, Regex.Escape("|"))))
                        dictionary.Add(name, linetypeTableRecord.AsciiDescription);
                }
            }

            return dictionary;
        }

        private Dictionary<string, string> GetFileLineTypes(string filename)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            using (StreamReader streamReader = new StreamReader(filename, System.Text.Encoding.Default))
            {
                string line;
                while ((line = streamReader.ReadLine()) != null)
                {
                    if (line.StartsWith("*"))
                    {
                        int comma = line.IndexOf(',');
                        string key = comma < 0 ? line.Substring(1) : line.Substring(1, comma - 1);
                        if (!dictionary.ContainsKey(key))
                            dictionary.Add(key, comma < 0 ? string.Empty : line.Substring(comma + 1));
                    }
                }
            }
            return dictionary;
        }

        [LispFunction("CN_ConvLines")]
        public ResultBuffer ConvLines(ResultBuffer resbuf)
        {
            Database workingDatabase = HostApplicationServices.WorkingDatabase;
            try
            {
                m_filename = HostApplicationServices.Current.FindFile("LanlaVan_iso.lin", workingDatabase, FindFileHint.Default);
            }
            catch
            {
                try
                {
                    m_filename = HostApplicationServices.Current.FindFile("acadiso.lin", workingDatabase, FindFileHint.Default);
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("Les fichiers 'LanlaVan_iso.lin' et 'acadiso.lin' sont introuvables", "LanlaVan ConvLines", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return null;
                }
            }
            m_refLTypes = this.GetFileLineTypes(m_filename);
            this.m_curLTypes = this.GetCurrentLineTypes();
            this.m_result.Clear();
            this.txtScale.Text = "1.0";
            this.lblFile.Text = m_filename;
            this.IconUpdate();
            this.ShowDialog();
            return new ResultBuffer(new TypedValue[1] { new TypedValue((int)LispDataType.T_atom) });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ConvLinesDialog));
            lblTitle = new Label();
            lstLTypes = new System.Windows.Forms.ListView();
            Nom = new ColumnHeader();
            Descr = new ColumnHeader();
            Conv = new ColumnHeader();
            imgLst = new ImageList(components);
            cmdGetFile = new Button();
            txtScale = new TextBox();
            lblScale = new Label();
            cmdConvert = new Button();
            cmdCancel = new Button();
            grpFile = new GroupBox();
            lblFile = new Label();
            cmdExport = new Button();
            cmdImport = new Button();
            chkScale = new CheckBox();
            cmdHelp = new Button();
            Pres = new ColumnHeader();
            this.grpFile.SuspendLayout();
            this.SuspendLayout();
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(12, 9);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(122, 13);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Types de lignes chargés";
            this.lstLTypes.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lstLTypes.Columns.AddRange(new ColumnHeader[4]
            {
        this.Nom,
        this.Pres,
        this.Descr,
        this.Conv
            });
            this.lstLTypes.FullRowSelect = true;
            this.lstLTypes.Location = new System.Drawing.Point(11, 27);
            this.lstLTypes.MultiSelect = false;
            this.lstLTypes.Name = "lstLTypes";
            this.lstLTypes.OwnerDraw = true;
            this.lstLTypes.Size = new System.Drawing.Size(528, 136);
            this.lstLTypes.SmallImageList = this.imgLst;
            this.lstLTypes.TabIndex = 1;
            this.lstLTypes.UseCompatibleStateImageBehavior = false;
            this.lstLTypes.View = View.Details;
            this.lstLTypes.DrawColumnHeader += (new DrawListViewColumnHeaderEventHandler(this.lstLTypes_DrawColumnHeader));
            this.lstLTypes.SelectedIndexChanged += (new EventHandler(this.lstLTypes_SelectedIndexChanged));
            this.lstLTypes.DrawSubItem += (new DrawListViewSubItemEventHandler(this.lstLTypes_DrawSubItem));
            this.Nom.Text = "Nom";
            this.Nom.Width = 120;
            this.Descr.Text = "Description";
            this.Descr.Width = 140;
            this.Conv.Text = "Conversion";
            this.Conv.Width = 110;
            this.imgLst.ImageStream = (ImageListStreamer)resources.GetObject("imgLst.ImageStream");
            this.imgLst.TransparentColor = System.Drawing.Color.Transparent;
            this.imgLst.Images.SetKeyName(0, "error_32.png");
            this.imgLst.Images.SetKeyName(1, "checkmark_32.png");
            this.cmdGetFile.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.cmdGetFile.Location = new System.Drawing.Point(452, 190);
            this.cmdGetFile.Name = "cmdGetFile";
            this.cmdGetFile.Size = new System.Drawing.Size(80, 23);
            this.cmdGetFile.TabIndex = 3;
            this.cmdGetFile.Text = "Parcourir...";
            this.cmdGetFile.UseVisualStyleBackColor = true;
            this.cmdGetFile.Click += (new EventHandler(this.cmdGetFile_Click));
            this.txtScale.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.txtScale.Location = new System.Drawing.Point(289, 302);
            this.txtScale.Name = "txtScale";
            this.txtScale.Size = new System.Drawing.Size(50, 20);
            this.txtScale.TabIndex = 6;
            this.txtScale.Text = "1.0";
            this.lblScale.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.lblScale.AutoSize = true;
            this.lblScale.Location = new System.Drawing.Point(18, 305);
            this.lblScale.Name = "lblScale";
            this.lblScale.Size = new System.Drawing.Size(255, 13);
            this.lblScale.TabIndex = 7;
            this.lblScale.Text = "Multiplier l'échelle de type de ligne de tous les objets.";
            this.cmdConvert.Anchor = AnchorStyles.Bottom;
            this.cmdConvert.Location = new System.Drawing.Point(138, 339);
            this.cmdConvert.Name = "cmdConvert";
            this.cmdConvert.Size = new System.Drawing.Size(75, 23);
            this.cmdConvert.TabIndex = 8;
            this.cmdConvert.Text = "Convertir";
            this.cmdConvert.UseVisualStyleBackColor = true;
            this.cmdConvert.Click += (new EventHandler(this.cmdConvert_Click));
            this.cmdCancel.Anchor = AnchorStyles.Bottom;
            this.cmdCancel.DialogResult = DialogResult.Cancel;
            this.cmdCancel.Location = new System.Drawing.Point(238, 339);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(75, 23);
            this.cmdCancel.TabIndex = 9;
            this.cmdCancel.Text = "Annuler";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.grpFile.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            this.grpFile.Controls.Add(this.lblFile);
            this.grpFile.Location = new System.Drawing.Point(12, 180);
            this.grpFile.Name = "grpFile";
            this.grpFile.Size = new System.Drawing.Size(426, 42);
            this.grpFile.TabIndex = 10;
            this.grpFile.TabStop = false;
            this.grpFile.Text = "Fichier de référence";
            this.lblFile.AutoSize = true;
            this.lblFile.Location = new System.Drawing.Point(6, 20);
            this.lblFile.Name = "lblFile";
            this.lblFile.Size = new System.Drawing.Size(35, 13);
            this.lblFile.TabIndex = 0;
            this.lblFile.Text = "fichier";
            this.cmdExport.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.cmdExport.Location = new System.Drawing.Point(21, 238);
            this.cmdExport.Name = "cmdExport";
            this.cmdExport.Size = new System.Drawing.Size(80, 23);
            this.cmdExport.TabIndex = 12;
            this.cmdExport.Text = "Exporter...";
            this.cmdExport.UseVisualStyleBackColor = true;
            this.cmdExport.Click += (new EventHandler(this.cmdExport_Click));
            this.cmdImport.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.cmdImport.Location = new System.Drawing.Point(146, 238);
            this.cmdImport.Name = "cmdImport";
            this.cmdImport.Size = new System.Drawing.Size(80, 23);
            this.cmdImport.TabIndex = 13;
            this.cmdImport.Text = "Importer...";
            this.cmdImport.UseVisualStyleBackColor = true;
            this.cmdImport.Click += (new EventHandler(this.cmdImport_Click));
            this.chkScale.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.chkScale.AutoSize = true;
            this.chkScale.Location = new System.Drawing.Point(21, 277);
            this.chkScale.Name = "chkScale";
            this.chkScale.Size = new System.Drawing.Size(287, 17);
            this.chkScale.TabIndex = 14;
            this.chkScale.Text = "Forcer l'échelle de type de ligne de tous les objets à 1.0";
            this.chkScale.UseVisualStyleBackColor = true;
            this.cmdHelp.Anchor = AnchorStyles.Bottom;
            this.cmdHelp.Location = new System.Drawing.Point(339, 339);
            this.cmdHelp.Name = "cmdHelp";
            this.cmdHelp.Size = new System.Drawing.Size(75, 23);
            this.cmdHelp.TabIndex = 15;
            this.cmdHelp.Text = "Aide";
            this.cmdHelp.UseVisualStyleBackColor = true;
            this.cmdHelp.Click += (new EventHandler(this.cmdHelp_Click));
            this.Pres.Text = "Présentation";
            this.Pres.Width = 140;
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(552, 373);
            this.Controls.Add(this.cmdHelp);
            this.Controls.Add(this.chkScale);
            this.Controls.Add(this.cmdImport);
            this.Controls.Add(this.cmdExport);
            this.Controls.Add(this.grpFile);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdConvert);
            this.Controls.Add(this.lblScale);
            this.Controls.Add(this.txtScale);
            this.Controls.Add(this.cmdGetFile);
            this.Controls.Add(this.lstLTypes);
            this.Controls.Add(this.lblTitle);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(560, 400);
            this.Name = "ConvLinesDialog";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Convertisseur de types de ligne";
            this.grpFile.ResumeLayout(false);
            this.grpFile.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
