#region Using directives

using System;
using System.Windows.Forms;

#endregion

namespace KTCommon.Windows
{
    /// <summary>
    /// A dialog of one list, worked by keyboard: Escape closes it, the other keys go to the
    /// dialog that derives from it, which adds the columns.
    /// </summary>
    public class ListDialog : System.Windows.Forms.Form
    {
        protected System.Windows.Forms.ListView listView;
        protected System.Windows.Forms.Label labelHelp;

        public ListDialog()
        {
            InitializeComponent();
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.listView = new System.Windows.Forms.ListView();
            this.labelHelp = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // listView
            // 
            this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.listView.FullRowSelect = true;
            this.listView.HideSelection = false;
            this.listView.MultiSelect = false;
            this.listView.Name = "listView";
            this.listView.TabIndex = 1;
            this.listView.View = System.Windows.Forms.View.Details;
            this.listView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listView_KeyDown);
            // 
            // labelHelp
            // 
            this.labelHelp.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelHelp.Name = "labelHelp";
            this.labelHelp.Size = new System.Drawing.Size(638, 20);
            // 
            // ListDialog
            // 
            this.ClientSize = new System.Drawing.Size(638, 455);
            this.Controls.Add(this.listView);
            this.Controls.Add(this.labelHelp);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Shows a row of cells for each item, the item in its Tag, and chooses the first.
        /// </summary>
        protected void ShowRows<T>(T[] items, Func<T, string[]> cells)
        {
            listView.Items.Clear();
            foreach (T item in items)
            {
                ListViewItem row = new ListViewItem(cells(item));
                row.Tag = item;
                listView.Items.Add(row);
            }
            if (listView.Items.Count > 0)
            {
                listView.Items[0].Selected = true;
                listView.Items[0].Focused = true;
            }
        }

        /// <summary>
        /// The item of the chosen row, or null.
        /// </summary>
        protected object Chosen
        {
            get { return listView.SelectedItems.Count > 0 ? listView.SelectedItems[0].Tag : null; }
        }

        /// <summary>
        /// The page that a key asks for: right or Page Down the next, left or Page Up the
        /// previous but never below 1, any other key the same page.
        /// </summary>
        protected static int NewPage(Keys key, int pageNumber)
        {
            switch (key)
            {
                case Keys.Right:
                case Keys.PageDown:
                    return pageNumber + 1;
                case Keys.Left:
                case Keys.PageUp:
                    return pageNumber > 1 ? pageNumber - 1 : 1;
                default:
                    return pageNumber;
            }
        }

        protected virtual void OnListKey(Keys key)
        {
        }

        private void listView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
                Close();
            else
                OnListKey(e.KeyCode);
        }
    }
}
