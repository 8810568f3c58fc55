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
    public class SelectOffering : System.Windows.Forms.Form
    {
        public delegate void SelectedEventHandler(Offering offering);
        public event SelectedEventHandler Selected;

        private System.Windows.Forms.ListView listViewOfferings;
        private System.Windows.Forms.ColumnHeader columnName;
        private System.Windows.Forms.ColumnHeader columnUnit;
        private System.Windows.Forms.ColumnHeader columnQuantifier;
        private System.Windows.Forms.ColumnHeader columnToShip;

        public SelectOffering(Offering[] offerings)
        {
            InitializeComponent();
            foreach (Offering offering in offerings)
            {
                ListViewItem item = new ListViewItem(new string[] { offering.Name, offering.Unit,
                    offering.Barcodes[0].Quantifier.ToString(), (offering.TotalQuantity - offering.OnSlot).ToString() });
                item.Tag = offering;
                listViewOfferings.Items.Add(item);
            }
            listViewOfferings.Items[0].Selected = true;
            listViewOfferings.Items[0].Focused = true;
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.listViewOfferings = new System.Windows.Forms.ListView();
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnUnit = new System.Windows.Forms.ColumnHeader();
            this.columnQuantifier = new System.Windows.Forms.ColumnHeader();
            this.columnToShip = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listViewOfferings
            // 
            this.listViewOfferings.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnName,
            this.columnUnit,
            this.columnQuantifier,
            this.columnToShip});
            this.listViewOfferings.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewOfferings.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.listViewOfferings.FullRowSelect = true;
            this.listViewOfferings.HideSelection = false;
            this.listViewOfferings.MultiSelect = false;
            this.listViewOfferings.Name = "listViewOfferings";
            this.listViewOfferings.TabIndex = 1;
            this.listViewOfferings.View = System.Windows.Forms.View.Details;
            this.listViewOfferings.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listViewOfferings_KeyDown);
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
            // SelectOffering
            // 
            this.ClientSize = new System.Drawing.Size(638, 300);
            this.Controls.Add(this.listViewOfferings);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectOffering";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Выберите продукт";
            this.ResumeLayout(false);
        }
        #endregion

        private void listViewOfferings_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Return:
                    if (listViewOfferings.SelectedItems.Count > 0)
                    {
                        if (Selected != null)
                            Selected((Offering)listViewOfferings.SelectedItems[0].Tag);
                        Close();
                    }
                    break;

                case Keys.Escape:
                    Close();
                    break;
            }
        }
    }
}
