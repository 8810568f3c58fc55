#region Using directives

using System;
using System.Windows.Forms;
using KTCommon.Old;

#endregion

namespace KTCommon.Windows
{
    /// <summary>
    /// A page of a task's products. F7 ships the task, F5 opens the chosen product's barcodes;
    /// the arrows right and left (or Page Down and Page Up) ask for the next and previous page.
    /// </summary>
    public class ViewOfferings : System.Windows.Forms.Form
    {
        public delegate void OnPageChangeEventHandler(int pageNumber);
        public event OnPageChangeEventHandler OnPageChange;
        public event EventHandler OnExecute;
        // Raised with the chosen Offering as sender.
        public event EventHandler OnEditOfferingBarcodes;

        private System.Windows.Forms.ListView listViewOfferings;
        private System.Windows.Forms.ColumnHeader columnName;
        private System.Windows.Forms.ColumnHeader columnUnit;
        private System.Windows.Forms.ColumnHeader columnTotalQuantity;
        private System.Windows.Forms.ColumnHeader columnOnSlot;
        private System.Windows.Forms.Label labelHelp;
        private string caption;
        private int pageNumber = 1;

        public ViewOfferings(string caption, Offering[] offerings)
        {
            InitializeComponent();
            this.caption = caption;
            ShowPage(offerings, pageNumber);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.listViewOfferings = new System.Windows.Forms.ListView();
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnUnit = new System.Windows.Forms.ColumnHeader();
            this.columnTotalQuantity = new System.Windows.Forms.ColumnHeader();
            this.columnOnSlot = new System.Windows.Forms.ColumnHeader();
            this.labelHelp = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // listViewOfferings
            // 
            this.listViewOfferings.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnName,
            this.columnUnit,
            this.columnTotalQuantity,
            this.columnOnSlot});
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
            // columnTotalQuantity
            // 
            this.columnTotalQuantity.Text = "Всего";
            this.columnTotalQuantity.Width = 110;
            // 
            // columnOnSlot
            // 
            this.columnOnSlot.Text = "На ячейке";
            this.columnOnSlot.Width = 110;
            // 
            // labelHelp
            // 
            this.labelHelp.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelHelp.Name = "labelHelp";
            this.labelHelp.Size = new System.Drawing.Size(638, 20);
            this.labelHelp.Text = "F5 - штрих-коды, F7 - отгрузка, ← → - страницы, Esc - выход";
            // 
            // ViewOfferings
            // 
            this.ClientSize = new System.Drawing.Size(638, 455);
            this.Controls.Add(this.listViewOfferings);
            this.Controls.Add(this.labelHelp);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ViewOfferings";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Shows a new page of products under its number; Utils.UpdateOfferingList calls it.
        /// </summary>
        internal void ShowPage(Offering[] offerings, int page)
        {
            pageNumber = page;
            Text = caption + " :: стр. " + pageNumber;
            listViewOfferings.Items.Clear();
            foreach (Offering offering in offerings)
            {
                ListViewItem item = new ListViewItem(new string[] { offering.Name, offering.Unit,
                    offering.TotalQuantity.ToString(), offering.OnSlot.ToString() });
                item.Tag = offering;
                listViewOfferings.Items.Add(item);
            }
            if (listViewOfferings.Items.Count > 0)
            {
                listViewOfferings.Items[0].Selected = true;
                listViewOfferings.Items[0].Focused = true;
            }
        }

        private void listViewOfferings_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.F5:
                    if (listViewOfferings.SelectedItems.Count > 0 && OnEditOfferingBarcodes != null)
                        OnEditOfferingBarcodes(listViewOfferings.SelectedItems[0].Tag, EventArgs.Empty);
                    break;

                case Keys.F7:
                    if (OnExecute != null)
                        OnExecute(this, EventArgs.Empty);
                    break;

                case Keys.Escape:
                    Close();
                    break;

                default:
                    int page = Paging.NewPage(e.KeyCode, pageNumber);
                    if (page != pageNumber && OnPageChange != null)
                        OnPageChange(page);
                    break;
            }
        }
    }
}
