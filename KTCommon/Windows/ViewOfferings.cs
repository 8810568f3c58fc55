/*
 * Shows one page of a task's offerings under a caption with the page number appended, and turns
 * keys into events; OnListKey never closes the dialog. F5 hands the chosen offering out as the
 * sender of OnEditOfferingBarcodes, F7 raises OnExecute with the dialog as sender, and a key for
 * which NewPage gives a different number raises OnPageChange. As with the task list, the shown
 * page changes only when ShowPage is called again.
 */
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
    public class ViewOfferings : ListDialog
    {
        public delegate void OnPageChangeEventHandler(int pageNumber);
        public event OnPageChangeEventHandler OnPageChange;
        public event EventHandler OnExecute;
        // Raised with the chosen Offering as sender.
        public event EventHandler OnEditOfferingBarcodes;

        private System.Windows.Forms.ColumnHeader columnName;
        private System.Windows.Forms.ColumnHeader columnUnit;
        private System.Windows.Forms.ColumnHeader columnTotalQuantity;
        private System.Windows.Forms.ColumnHeader columnOnSlot;
        private string caption;
        private int pageNumber = 1;

        public ViewOfferings(string caption, Offering[] offerings)
        {
            InitializeComponent();
            // The caption is set before ShowPage, which reads it for the window text; a null
            // caption would show just " :: стр. 1".
            this.caption = caption;
            ShowPage(offerings, pageNumber);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnUnit = new System.Windows.Forms.ColumnHeader();
            this.columnTotalQuantity = new System.Windows.Forms.ColumnHeader();
            this.columnOnSlot = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listView
            // 
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnName,
            this.columnUnit,
            this.columnTotalQuantity,
            this.columnOnSlot});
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
            this.labelHelp.Text = "F5 - штрих-коды, F7 - отгрузка, ← → - страницы, Esc - выход";
            // 
            // ViewOfferings
            // 
            this.Name = "ViewOfferings";
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Shows a new page of products under its number; Utils.UpdateOfferingList calls it.
        /// </summary>
        internal void ShowPage(Offering[] offerings, int page)
        {
            pageNumber = page;
            // A caption "Задание 17" on page 3 reads "Задание 17 :: стр. 3".
            Text = caption + " :: стр. " + pageNumber;
            ShowRows(offerings, offering => new string[] { offering.Name, offering.Unit,
                offering.TotalQuantity.ToString(), offering.OnSlot.ToString() });
        }

        protected override void OnListKey(Keys key)
        {
            if (key == Keys.F5 && Chosen != null && OnEditOfferingBarcodes != null)
                OnEditOfferingBarcodes(Chosen, EventArgs.Empty);

            // Unlike F5, F7 needs no chosen row.
            if (key == Keys.F7 && OnExecute != null)
                OnExecute(this, EventArgs.Empty);

            int page = NewPage(key, pageNumber);
            if (page != pageNumber && OnPageChange != null)
                OnPageChange(page);
        }
    }
}
