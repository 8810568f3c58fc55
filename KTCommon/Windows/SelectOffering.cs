/*
 * Lists offerings as rows, and on Enter with a row chosen hands that offering to Selected and
 * closes.
 */
#region Using directives

using System;
using System.Windows.Forms;
using KTCommon.Old;

#endregion

namespace KTCommon.Windows
{
    /// <summary>
    /// The products that share one code; Enter picks one.
    /// </summary>
    public class SelectOffering : ListDialog
    {
        public delegate void SelectedEventHandler(Offering offering);
        public event SelectedEventHandler Selected;

        private System.Windows.Forms.ColumnHeader columnName;
        private System.Windows.Forms.ColumnHeader columnUnit;
        private System.Windows.Forms.ColumnHeader columnQuantifier;
        private System.Windows.Forms.ColumnHeader columnToShip;

        public SelectOffering(Offering[] offerings)
        {
            InitializeComponent();
            // The third cell reads only the first barcode's quantifier, so an offering without
            // barcodes throws here; the fourth is what is left, e.g. total 10 with 4 on the slot
            // shows 6.
            ShowRows(offerings, offering => new string[] { offering.Name, offering.Unit,
                offering.Barcodes[0].Quantifier.ToString(), (offering.TotalQuantity - offering.OnSlot).ToString() });
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnUnit = new System.Windows.Forms.ColumnHeader();
            this.columnQuantifier = new System.Windows.Forms.ColumnHeader();
            this.columnToShip = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listView
            // 
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnName,
            this.columnUnit,
            this.columnQuantifier,
            this.columnToShip});
            // 
            // columnName
            // 
            this.columnName.Text = "Продукт";
            this.columnName.Width = 330;
            // 
            // columnUnit
            // 
            this.columnUnit.Text = "Ед.";
            this.columnUnit.Width = 60;
            // 
            // columnQuantifier
            // 
            this.columnQuantifier.Text = "В упаковке";
            this.columnQuantifier.Width = 110;
            // 
            // columnToShip
            // 
            this.columnToShip.Text = "Осталось";
            this.columnToShip.Width = 110;
            // 
            // labelHelp
            // 
            this.labelHelp.Text = "Enter - выбрать, Esc - выход";
            // 
            // SelectOffering
            // 
            this.ClientSize = new System.Drawing.Size(638, 300);
            this.Name = "SelectOffering";
            this.Text = "Выберите продукт";
            this.ResumeLayout(false);
        }
        #endregion

        protected override void OnListKey(Keys key)
        {
            // Enter with nothing chosen is ignored, and so is every other key; the cast assumes
            // the chosen item is an Offering.
            if (key == Keys.Return && Chosen != null)
            {
                if (Selected != null)
                    Selected((Offering)Chosen);
                Close();
            }
        }
    }
}
