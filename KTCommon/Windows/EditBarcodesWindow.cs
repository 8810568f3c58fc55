/*
 * Lets the user edit a working list of barcodes for one offering and hands the result out through
 * OnSaveOfferingBarcodes. The list is copied from the offering when the window opens. Key presses
 * in the list and both text boxes go to control_KeyDown, which adds, removes, saves or asks for
 * printing. The offering's Barcodes are replaced only when a save is raised, which carries the
 * chosen row's index and whether to print.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using KTCommon.Old;

#endregion

namespace KTCommon.Windows
{
    /// <summary>
    /// A product's barcodes with their quantifiers. Enter in the boxes below adds one, Delete in
    /// the list removes the chosen one, F2 saves (with the chosen barcode, if any) and F8 prints
    /// the chosen barcode's label.
    /// </summary>
    public class EditBarcodesWindow : System.Windows.Forms.Form
    {
        public delegate void SaveOfferingBarcodesEventHandler(object sender, OfferingsEventArgs e);
        public event SaveOfferingBarcodesEventHandler OnSaveOfferingBarcodes;

        private System.Windows.Forms.ListView listViewBarcodes;
        private System.Windows.Forms.ColumnHeader columnCode;
        private System.Windows.Forms.ColumnHeader columnQuantifier;
        private System.Windows.Forms.Label labelCode;
        private System.Windows.Forms.TextBox textBoxCode;
        private System.Windows.Forms.Label labelQuantifier;
        private System.Windows.Forms.TextBox textBoxQuantifier;
        private System.Windows.Forms.Label labelHelp;
        private Offering offering;
        // The barcodes as edited here; the offering that goes with the event gets a copy.
        private List<Barcode> barcodes;

        public EditBarcodesWindow(Offering offering)
        {
            InitializeComponent();
            this.offering = offering;
            Text = offering.Name;
            // A null Barcodes becomes an empty list; the list is a new one, so adding or deleting
            // leaves the offering's array as it was.
            barcodes = new List<Barcode>(offering.Barcodes ?? new Barcode[0]);
            ShowBarcodes();
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.listViewBarcodes = new System.Windows.Forms.ListView();
            this.columnCode = new System.Windows.Forms.ColumnHeader();
            this.columnQuantifier = new System.Windows.Forms.ColumnHeader();
            this.labelCode = new System.Windows.Forms.Label();
            this.textBoxCode = new System.Windows.Forms.TextBox();
            this.labelQuantifier = new System.Windows.Forms.Label();
            this.textBoxQuantifier = new System.Windows.Forms.TextBox();
            this.labelHelp = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // listViewBarcodes
            // 
            this.listViewBarcodes.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnCode,
            this.columnQuantifier});
            this.listViewBarcodes.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.listViewBarcodes.FullRowSelect = true;
            this.listViewBarcodes.HideSelection = false;
            this.listViewBarcodes.Location = new System.Drawing.Point(0, 0);
            this.listViewBarcodes.MultiSelect = false;
            this.listViewBarcodes.Name = "listViewBarcodes";
            this.listViewBarcodes.Size = new System.Drawing.Size(638, 340);
            this.listViewBarcodes.TabIndex = 1;
            this.listViewBarcodes.View = System.Windows.Forms.View.Details;
            this.listViewBarcodes.KeyDown += new System.Windows.Forms.KeyEventHandler(this.control_KeyDown);
            // 
            // columnCode
            // 
            this.columnCode.Text = "Штрих-код";
            this.columnCode.Width = 400;
            // 
            // columnQuantifier
            // 
            this.columnQuantifier.Text = "Количество";
            this.columnQuantifier.Width = 150;
            // 
            // labelCode
            // 
            this.labelCode.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelCode.Location = new System.Drawing.Point(3, 350);
            this.labelCode.Name = "labelCode";
            this.labelCode.Size = new System.Drawing.Size(400, 19);
            this.labelCode.Text = "Новый штрих-код";
            // 
            // textBoxCode
            // 
            this.textBoxCode.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.textBoxCode.Location = new System.Drawing.Point(3, 372);
            this.textBoxCode.Name = "textBoxCode";
            this.textBoxCode.Size = new System.Drawing.Size(400, 23);
            this.textBoxCode.TabIndex = 2;
            this.textBoxCode.KeyDown += new System.Windows.Forms.KeyEventHandler(this.control_KeyDown);
            // 
            // labelQuantifier
            // 
            this.labelQuantifier.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelQuantifier.Location = new System.Drawing.Point(410, 350);
            this.labelQuantifier.Name = "labelQuantifier";
            this.labelQuantifier.Size = new System.Drawing.Size(150, 19);
            this.labelQuantifier.Text = "Количество";
            // 
            // textBoxQuantifier
            // 
            this.textBoxQuantifier.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.textBoxQuantifier.Location = new System.Drawing.Point(410, 372);
            this.textBoxQuantifier.Name = "textBoxQuantifier";
            this.textBoxQuantifier.Size = new System.Drawing.Size(150, 23);
            this.textBoxQuantifier.TabIndex = 3;
            this.textBoxQuantifier.Text = "1";
            this.textBoxQuantifier.KeyDown += new System.Windows.Forms.KeyEventHandler(this.control_KeyDown);
            // 
            // labelHelp
            // 
            this.labelHelp.Location = new System.Drawing.Point(3, 405);
            this.labelHelp.Name = "labelHelp";
            this.labelHelp.Size = new System.Drawing.Size(632, 40);
            this.labelHelp.Text = "Enter - добавить, Del - удалить, F2 - сохранить, F8 - печать этикетки, Esc - выход";
            // 
            // EditBarcodesWindow
            // 
            this.ClientSize = new System.Drawing.Size(638, 455);
            this.Controls.Add(this.listViewBarcodes);
            this.Controls.Add(this.labelCode);
            this.Controls.Add(this.textBoxCode);
            this.Controls.Add(this.labelQuantifier);
            this.Controls.Add(this.textBoxQuantifier);
            this.Controls.Add(this.labelHelp);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditBarcodesWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Rebuilds every row from barcodes, so row indices match list positions, and any selection
        /// is cleared.
        /// </summary>
        private void ShowBarcodes()
        {
            listViewBarcodes.Items.Clear();
            foreach (Barcode barcode in barcodes)
                listViewBarcodes.Items.Add(new ListViewItem(new string[] { barcode.Code, barcode.Quantifier.ToString() }));
        }

        private int SelectedIndex
        {
            get { return listViewBarcodes.SelectedIndices.Count > 0 ? listViewBarcodes.SelectedIndices[0] : -1; }
        }

        /// <summary>
        /// With no subscriber nothing happens, and offering.Barcodes stays unchanged.
        /// </summary>
        private void RaiseSave(int selected, bool print)
        {
            if (OnSaveOfferingBarcodes == null)
                return;

            offering.Barcodes = barcodes.ToArray();
            OfferingsEventArgs args = new OfferingsEventArgs();
            args.Offerings = new Offering[] { offering };
            args.SelectedBarcode = selected;
            args.Print = print;
            OnSaveOfferingBarcodes(this, args);
        }

        private void control_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Return:
                    // Enter in the list is ignored. In either text box it adds the trimmed code,
                    // with the quantifier parsed by StrToDouble: "2,5" gives 2.5, and text that is
                    // no number gives 1.
                    if (sender != listViewBarcodes && textBoxCode.Text.Trim().Length > 0)
                    {
                        Barcode barcode = new Barcode();
                        barcode.Code = textBoxCode.Text.Trim();
                        barcode.Quantifier = Utils.StrToDouble(textBoxQuantifier.Text, 1);
                        barcodes.Add(barcode);
                        ShowBarcodes();
                        textBoxCode.Text = "";
                        textBoxQuantifier.Text = "1";
                    }
                    break;

                case Keys.Delete:
                    // Delete in a text box is left to normal editing; only in the list does it
                    // remove the chosen barcode.
                    if (sender == listViewBarcodes && SelectedIndex >= 0)
                    {
                        barcodes.RemoveAt(SelectedIndex);
                        ShowBarcodes();
                    }
                    break;

                case Keys.F2:
                    // With no row chosen, the event carries -1.
                    RaiseSave(SelectedIndex, false);
                    break;

                case Keys.F8:
                    // Printing needs a chosen row; after an add or a delete, no row is chosen
                    // until the user picks one.
                    if (SelectedIndex >= 0)
                        RaiseSave(SelectedIndex, true);
                    break;

                case Keys.Escape:
                    Close();
                    break;
            }
        }
    }
}
