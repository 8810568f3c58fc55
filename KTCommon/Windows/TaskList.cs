/*
 * Shows one page of tasks with the page number in the window caption, and turns keys into events:
 * Enter hands the chosen task to Selected and closes, and a key for which NewPage gives a
 * different number raises OnPageChange with it. The dialog loads no pages itself: pageNumber moves
 * only when ShowPage is called, so a handler of OnPageChange has to fetch that page and pass it
 * back there.
 */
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
    public class TaskList : ListDialog
    {
        public delegate void SelectedEventHandler(Task task);
        public event SelectedEventHandler Selected;
        public delegate void OnPageChangeEventHandler(int pageNumber);
        public event OnPageChangeEventHandler OnPageChange;

        private System.Windows.Forms.ColumnHeader columnNumber;
        private System.Windows.Forms.ColumnHeader columnAccount;
        private System.Windows.Forms.ColumnHeader columnTotalAmount;
        private System.Windows.Forms.ColumnHeader columnOnSlotAmount;
        private System.Windows.Forms.ColumnHeader columnStatus;
        private int pageNumber = 1;

        public TaskList(Task[] tasks)
        {
            InitializeComponent();
            ShowPage(tasks, pageNumber);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.columnNumber = new System.Windows.Forms.ColumnHeader();
            this.columnAccount = new System.Windows.Forms.ColumnHeader();
            this.columnTotalAmount = new System.Windows.Forms.ColumnHeader();
            this.columnOnSlotAmount = new System.Windows.Forms.ColumnHeader();
            this.columnStatus = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listView
            // 
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnNumber,
            this.columnAccount,
            this.columnTotalAmount,
            this.columnOnSlotAmount,
            this.columnStatus});
            // 
            // columnNumber
            // 
            this.columnNumber.Text = "Номер";
            this.columnNumber.Width = 90;
            // 
            // columnAccount
            // 
            this.columnAccount.Text = "Контрагент";
            this.columnAccount.Width = 200;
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
            this.labelHelp.Text = "Enter - выбрать, ← → - страницы, Esc - выход";
            // 
            // TaskList
            // 
            this.Name = "TaskList";
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Shows a new page of tasks under its number; Utils.UpdateTaskList calls it.
        /// </summary>
        internal void ShowPage(Task[] tasks, int page)
        {
            pageNumber = page;
            // For page 2 the caption reads "Задания :: стр. 2".
            Text = "Задания :: стр. " + pageNumber;
            ShowRows(tasks, task => new string[] { task.Number, task.Account,
                task.TotalAmount.ToString(), task.OnSlotAmount.ToString(), StatusText(task.Status) });
        }

        private static string StatusText(TaskStatus status)
        {
            // Standby and any value not listed fall to the default text.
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

        protected override void OnListKey(Keys key)
        {
            // Enter does not return early, so the key still reaches NewPage below.
            if (key == Keys.Return && Chosen != null)
            {
                if (Selected != null)
                    Selected((Task)Chosen);
                Close();
            }

            int page = NewPage(key, pageNumber);
            // pageNumber is unchanged until ShowPage runs, so two page keys pressed before then
            // are both worked out from the same number.
            if (page != pageNumber && OnPageChange != null)
                OnPageChange(page);
        }
    }
}
