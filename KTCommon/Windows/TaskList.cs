#region Using directives

using System;
using System.Windows.Forms;
using KTCommon.Old;

#endregion

namespace KTCommon.Windows
{
    /// <summary>
    /// A page of tasks. Enter picks one; the arrows right and left (or Page Down and Page Up)
    /// ask for the next and the previous page.
    /// </summary>
    public class TaskList : System.Windows.Forms.Form
    {
        public delegate void SelectedEventHandler(Task task);
        public event SelectedEventHandler Selected;
        public delegate void OnPageChangeEventHandler(int pageNumber);
        public event OnPageChangeEventHandler OnPageChange;

        private System.Windows.Forms.ListView listViewTasks;
        private System.Windows.Forms.ColumnHeader columnNumber;
        private System.Windows.Forms.ColumnHeader columnAccount;
        private System.Windows.Forms.ColumnHeader columnTotalAmount;
        private System.Windows.Forms.ColumnHeader columnOnSlotAmount;
        private System.Windows.Forms.ColumnHeader columnStatus;
        private System.Windows.Forms.Label labelHelp;
        private int pageNumber = 1;

        public TaskList(Task[] tasks)
        {
            InitializeComponent();
            ShowPage(tasks, pageNumber);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.listViewTasks = new System.Windows.Forms.ListView();
            this.columnNumber = new System.Windows.Forms.ColumnHeader();
            this.columnAccount = new System.Windows.Forms.ColumnHeader();
            this.columnTotalAmount = new System.Windows.Forms.ColumnHeader();
            this.columnOnSlotAmount = new System.Windows.Forms.ColumnHeader();
            this.columnStatus = new System.Windows.Forms.ColumnHeader();
            this.labelHelp = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // listViewTasks
            // 
            this.listViewTasks.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnNumber,
            this.columnAccount,
            this.columnTotalAmount,
            this.columnOnSlotAmount,
            this.columnStatus});
            this.listViewTasks.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewTasks.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.listViewTasks.FullRowSelect = true;
            this.listViewTasks.HideSelection = false;
            this.listViewTasks.MultiSelect = false;
            this.listViewTasks.Name = "listViewTasks";
            this.listViewTasks.TabIndex = 1;
            this.listViewTasks.View = System.Windows.Forms.View.Details;
            this.listViewTasks.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listViewTasks_KeyDown);
            // 
            // columnNumber
            // 
            this.columnNumber.Text = "Номер";
            this.columnNumber.Width = 90;
            // 
            // columnAccount
            // 
            this.columnAccount.Text = "Контрагент";
            this.columnAccount.Width = 220;
            // 
            // columnTotalAmount
            // 
            this.columnTotalAmount.Text = "Сумма";
            this.columnTotalAmount.Width = 100;
            // 
            // columnOnSlotAmount
            // 
            this.columnOnSlotAmount.Text = "На ячейке";
            this.columnOnSlotAmount.Width = 100;
            // 
            // columnStatus
            // 
            this.columnStatus.Text = "Статус";
            this.columnStatus.Width = 110;
            // 
            // labelHelp
            // 
            this.labelHelp.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelHelp.Name = "labelHelp";
            this.labelHelp.Size = new System.Drawing.Size(638, 20);
            this.labelHelp.Text = "Enter - выбрать, ← → - страницы, Esc - выход";
            // 
            // TaskList
            // 
            this.ClientSize = new System.Drawing.Size(638, 455);
            this.Controls.Add(this.listViewTasks);
            this.Controls.Add(this.labelHelp);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TaskList";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Shows a new page of tasks under its number; Utils.UpdateTaskList calls it.
        /// </summary>
        internal void ShowPage(Task[] tasks, int page)
        {
            pageNumber = page;
            Text = "Задания :: стр. " + pageNumber;
            listViewTasks.Items.Clear();
            foreach (Task task in tasks)
            {
                ListViewItem item = new ListViewItem(new string[] { task.Number, task.Account,
                    task.TotalAmount.ToString(), task.OnSlotAmount.ToString(), StatusText(task.Status) });
                item.Tag = task;
                listViewTasks.Items.Add(item);
            }
            if (listViewTasks.Items.Count > 0)
            {
                listViewTasks.Items[0].Selected = true;
                listViewTasks.Items[0].Focused = true;
            }
        }

        private static string StatusText(TaskStatus status)
        {
            switch (status)
            {
                case TaskStatus.PartialReady:
                    return "Частично";
                case TaskStatus.Complete:
                    return "Выполнено";
                default:
                    return "Ожидает";
            }
        }

        private void listViewTasks_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Return:
                    if (listViewTasks.SelectedItems.Count > 0)
                    {
                        if (Selected != null)
                            Selected((Task)listViewTasks.SelectedItems[0].Tag);
                        Close();
                    }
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
