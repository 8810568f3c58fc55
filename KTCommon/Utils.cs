#region Using directives

using System;
using System.Globalization;
using System.Media;
using System.Windows.Forms;
using KTCommon.Old;
using KTCommon.Windows;

#endregion

namespace KTCommon
{
    public enum BeepType
    {
        Success,
        Asterisk,
        Exclamation,
        Hand,
        Error
    }

    /// <summary>
    /// Helpers of the forms. The control helpers may be called from any thread: they run on the
    /// control's own.
    /// </summary>
    public static class Utils
    {
        public static void Beep(BeepType type)
        {
            try
            {
                switch (type)
                {
                    case BeepType.Success:
                        SystemSounds.Beep.Play();
                        break;
                    case BeepType.Asterisk:
                        SystemSounds.Asterisk.Play();
                        break;
                    case BeepType.Exclamation:
                        SystemSounds.Exclamation.Play();
                        break;
                    default:
                        SystemSounds.Hand.Play();
                        break;
                }
            }
            catch (Exception)
            {
                // No sound device: the beep is lost.
            }
        }

        public static void SetControlText(Control control, string text)
        {
            OnControlThread(control, delegate { control.Text = text; });
        }

        public static string GetControlText(Control control)
        {
            string text = null;
            OnControlThread(control, delegate { text = control.Text; });
            return text;
        }

        public static void EnableControl(Control control, bool enabled)
        {
            OnControlThread(control, delegate { control.Enabled = enabled; });
        }

        public static void SetFocus(Control control)
        {
            OnControlThread(control, delegate { control.Focus(); });
        }

        public static void SetControlColor(Control control, System.Drawing.Color color)
        {
            OnControlThread(control, delegate { control.BackColor = color; });
        }

        /// <summary>
        /// Closes a form; a dialog through its DialogResult, which also closes one that has
        /// another dialog open over it.
        /// </summary>
        public static void CloseForm(Form form)
        {
            if (form == null)
                return;
            OnControlThread(form, delegate
            {
                if (form.Modal)
                    form.DialogResult = DialogResult.Cancel;
                else
                    form.Close();
            });
        }

        /// <summary>
        /// The number in text, with a point or a comma before the fraction; defaultValue for
        /// text that is no number.
        /// </summary>
        public static double StrToDouble(string text, double defaultValue)
        {
            double value;
            if (text != null && double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return value;
            return defaultValue;
        }

        public static void UpdateTaskList(TaskList taskList, Task[] tasks, int pageNumber)
        {
            OnControlThread(taskList, delegate { taskList.ShowPage(tasks, pageNumber); });
        }

        public static void UpdateOfferingList(ViewOfferings viewOfferings, Offering[] offerings, int pageNumber)
        {
            OnControlThread(viewOfferings, delegate { viewOfferings.ShowPage(offerings, pageNumber); });
        }

        private static void OnControlThread(Control control, MethodInvoker action)
        {
            if (control.InvokeRequired)
                control.Invoke(action);
            else
                action();
        }
    }
}
