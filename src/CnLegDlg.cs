/*
 * Shows a fixed-size options dialog for the legend: which blocks to list, whether to show a
 * quantity column, extract all attributes or auto-scale symbols, and which layer the table goes
 * on. The constructor builds the controls, then sets their initial state from values under a
 * current-user registry key, writing each default the first time it is missing.
 */
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CADnormLegende
{
    public class CnLegDlg : Form
    {
        private IContainer components;

        private Button btnOk;

        private Button btnCancel;

        private GroupBox grpBlocks;

        private RadioButton optCn;

        internal RadioButton optAll;

        internal CheckBox chkQty;

        internal CheckBox chkAll;

        internal CheckBox chkScale;

        private GroupBox grpLayer;

        internal RadioButton optLayer;

        internal RadioButton optCurrent;

        public CnLegDlg()
        {
            InitializeComponent();
            // CreateSubKey opens the key if it exists or creates it, so the reads below always get
            // a key.
            using (Microsoft.Win32.RegistryKey rkCn = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\FenraVan\CADnorm\Legende"))
            {
                // CnBlockType 0 checks optAll and 1 checks optCn; any other stored value leaves
                // both unchecked. CnTableLayer works the same way, with 1 for the current layer
                // and 0 for the processed one.
                optAll.Checked = (int)GetOrSetValue(rkCn, "CnBlockType", 0) == 0;
                optCn.Checked = (int)GetOrSetValue(rkCn, "CnBlockType", 0) == 1;
                chkQty.Checked = ((int)GetOrSetValue(rkCn, "CnBlockCount", 1)) == 1;
                chkAll.Checked = ((int)GetOrSetValue(rkCn, "CnAttributes", 0)) == 1;
                chkScale.Checked = ((int)GetOrSetValue(rkCn, "CnAutoScale", 1)) == 1;
                optCurrent.Checked = ((int)GetOrSetValue(rkCn, "CnTableLayer", 1)) == 1;
                optLayer.Checked = ((int)GetOrSetValue(rkCn, "CnTableLayer", 1)) == 0;
            }
        }

        /// <summary>
        /// Returns the stored value, or stores and returns def when the name is absent, so the next
        /// opening finds it.
        /// </summary>
        private object GetOrSetValue(Microsoft.Win32.RegistryKey rk, string name, object def)
        {
            object obj = rk.GetValue(name);
            if (obj == null)
            {
                rk.SetValue(name, def);
                return def;
            }
            return obj;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Both buttons carry a DialogResult, so clicking either closes a modal showing with that
        /// result; Enter and Esc map to them through AcceptButton and CancelButton.
        /// </summary>
        private void InitializeComponent()
        {
            btnOk = new Button();
            btnCancel = new Button();
            grpBlocks = new GroupBox();
            optAll = new RadioButton();
            optCn = new RadioButton();
            chkQty = new CheckBox();
            chkAll = new CheckBox();
            chkScale = new CheckBox();
            grpLayer = new GroupBox();
            optCurrent = new RadioButton();
            optLayer = new RadioButton();
            grpBlocks.SuspendLayout();
            grpLayer.SuspendLayout();
            SuspendLayout();
            btnOk.Anchor = AnchorStyles.Bottom;
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Location = new Point(30, 243);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(75, 23);
            btnOk.TabIndex = 0;
            btnOk.Text = "OK";
            btnOk.UseVisualStyleBackColor = true;
            btnCancel.Anchor = AnchorStyles.Bottom;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(127, 243);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.TabIndex = 1;
            btnCancel.Text = "Annuler";
            btnCancel.UseVisualStyleBackColor = true;
            grpBlocks.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            grpBlocks.Controls.Add(optAll);
            grpBlocks.Controls.Add(optCn);
            grpBlocks.Location = new Point(13, 13);
            grpBlocks.Name = "grpBlocks";
            grpBlocks.Size = new Size(206, 67);
            grpBlocks.TabIndex = 2;
            grpBlocks.TabStop = false;
            grpBlocks.Text = "Blocs à lister";
            optAll.AutoSize = true;
            optAll.Location = new Point(7, 44);
            optAll.Name = "optAll";
            optAll.Size = new Size(93, 17);
            optAll.TabIndex = 1;
            optAll.TabStop = true;
            optAll.Text = "Tous les blocs";
            optAll.UseVisualStyleBackColor = true;
            optCn.AutoSize = true;
            optCn.Location = new Point(7, 20);
            optCn.Name = "optCn";
            optCn.Size = new Size(162, 17);
            optCn.TabIndex = 0;
            optCn.TabStop = true;
            optCn.Text = "Uniquement CADnorm (Cn_*)";
            optCn.UseVisualStyleBackColor = true;
            chkQty.AutoSize = true;
            chkQty.Location = new Point(13, 87);
            chkQty.Name = "chkQty";
            chkQty.Size = new Size(155, 17);
            chkQty.TabIndex = 3;
            chkQty.Text = "Afficher la colonne quantité";
            chkQty.UseVisualStyleBackColor = true;
            chkAll.AutoSize = true;
            chkAll.Location = new Point(13, 111);
            chkAll.Name = "chkAll";
            chkAll.Size = new Size(140, 17);
            chkAll.TabIndex = 4;
            chkAll.Text = "Extraire tous les attributs";
            chkAll.UseVisualStyleBackColor = true;
            chkScale.AutoSize = true;
            chkScale.Location = new Point(13, 135);
            chkScale.Name = "chkScale";
            chkScale.Size = new Size(208, 17);
            chkScale.TabIndex = 5;
            chkScale.Text = "Echelle automatique pour les symboles";
            chkScale.UseVisualStyleBackColor = true;
            grpLayer.Controls.Add(optLayer);
            grpLayer.Controls.Add(optCurrent);
            grpLayer.Location = new Point(13, 159);
            grpLayer.Name = "grpLayer";
            grpLayer.Size = new Size(206, 69);
            grpLayer.TabIndex = 6;
            grpLayer.TabStop = false;
            grpLayer.Text = "Calque du tableau";
            optCurrent.AutoSize = true;
            optCurrent.Location = new Point(7, 20);
            optCurrent.Name = "optCurrent";
            optCurrent.Size = new Size(97, 17);
            optCurrent.TabIndex = 0;
            optCurrent.Text = "Calque courant";
            optCurrent.UseVisualStyleBackColor = true;
            optLayer.AutoSize = true;
            optLayer.Location = new Point(7, 44);
            optLayer.Name = "optLayer";
            optLayer.Size = new Size(84, 17);
            optLayer.TabIndex = 1;
            optLayer.TabStop = true;
            optLayer.Text = "Calque traité";
            optLayer.UseVisualStyleBackColor = true;
            AcceptButton = btnOk;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new Size(232, 278);
            Controls.Add(grpLayer);
            Controls.Add(chkScale);
            Controls.Add(chkAll);
            Controls.Add(chkQty);
            Controls.Add(grpBlocks);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CnLegDlg";
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "CADnorm Légende";
            grpBlocks.ResumeLayout(false);
            grpBlocks.PerformLayout();
            grpLayer.ResumeLayout(false);
            grpLayer.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
