#region Using directives

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using KTCommon;
using Shipment;
using Xunit;

#endregion

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shipment.Tests
{
    /// <summary>
    /// Lines for the scanner stand-in, which reads the program's standard input.
    /// </summary>
    public class ScanInput : TextReader
    {
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

        public override string ReadLine()
        {
            return Lines.Take();
        }
    }

    /// <summary>
    /// ShipmentForm as Program creates it, shown on the one window thread of the tests; the test
    /// works it from outside as a user: text in its boxes, keys, scans and answers to its dialogs.
    /// A message box that the test does not wait for fails the test.
    /// </summary>
    public sealed class Ui : IDisposable
    {
        private static readonly ScanInput scanner = new ScanInput();
        private static readonly Control windowThread = StartWindowThread();
        private const int Timeout = 10000;
        public readonly ShipmentForm Form;
        private readonly ManualResetEvent closed = new ManualResetEvent(false);
        private readonly System.Collections.Generic.List<Form> seen = new System.Collections.Generic.List<Form>();

        private static Control StartWindowThread()
        {
            Console.SetIn(scanner);
            Control marshal = null;
            ManualResetEvent started = new ManualResetEvent(false);
            Thread thread = new Thread(delegate()
            {
                marshal = new Control();
                marshal.CreateControl();
                started.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            started.WaitOne();
            return marshal;
        }

        /// <summary>
        /// Opens the window; with signIn, waits until it has signed in: only then is scanning
        /// started.
        /// </summary>
        public Ui(bool signIn = true)
        {
            Form = On(delegate
            {
                ShipmentForm form = new ShipmentForm();
                form.Closed += delegate { closed.Set(); };
                form.Show();
                return form;
            });
            if (signIn)
                Begin(WaitSignedIn);
        }

        /// <summary>
        /// Runs steps taken before a using block owns the window; if one fails, the window is
        /// closed before the failure goes on, so that the next test starts with none open.
        /// </summary>
        public Ui Begin(Action steps)
        {
            try
            {
                steps();
            }
            catch (Exception)
            {
                try
                {
                    Dispose();
                }
                catch (Exception)
                {
                    // The first failure is the one reported.
                }
                throw;
            }
            return this;
        }

        public void WaitSignedIn()
        {
            WaitFor(() => Field(Form, "ScanAPI") != null && (bool)Field(Field(Form, "ScanAPI"), "scanning"), "signing in");
        }

        public T On<T>(Func<T> read)
        {
            return (T)windowThread.Invoke(read);
        }

        public Control Find(string name, Form form = null)
        {
            return (form ?? Form).Controls.Find(name, true)[0];
        }

        public string Text(string name)
        {
            return On(() => Find(name).Text);
        }

        public void Type(string name, string text, Form form = null)
        {
            On(() => Find(name, form).Text = text);
            Key(name, Keys.Return, form);
        }

        /// <summary>
        /// Presses a key in a control, as the keyboard does, without waiting for what it opens.
        /// </summary>
        public void Key(string name, Keys key, Form form = null)
        {
            MethodInfo onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            windowThread.BeginInvoke((MethodInvoker)delegate { onKeyDown.Invoke(Find(name, form), new object[] { new KeyEventArgs(key) }); });
        }

        /// <summary>
        /// Clicks a button of a dialog and waits until the dialog has closed.
        /// </summary>
        public void Click(Form dialog, string button)
        {
            On(() => { ((Button)Find(button, dialog)).PerformClick(); return 0; });
            WaitGone(dialog, dialog.Name);
        }

        public int Rows(Form dialog, string list)
        {
            return On(() => ((ListView)Find(list, dialog)).Items.Count);
        }

        public void Select(Form dialog, string list, int row)
        {
            On(() => ((ListView)Find(list, dialog)).Items[row].Selected = true);
        }

        /// <summary>
        /// Waits until the program has ended: its window closed for good.
        /// </summary>
        public void WaitClosed()
        {
            Assert.True(closed.WaitOne(Timeout), "the program did not end");
        }

        public void Scan(string code)
        {
            scanner.Lines.Add(code);
        }

        public void WaitFor(Func<bool> condition, string what)
        {
            Wait(condition, what, true);
        }

        /// <summary>
        /// Waits for a dialog whose text holds the words and returns it.
        /// </summary>
        public Form Dialog(string words)
        {
            Form found = null;
            Wait(() => (found = Dialogs().LastOrDefault(f => Describe(f).Contains(words))) != null, words, false);
            seen.Add(found);
            return found;
        }

        /// <summary>
        /// Answers the message box whose text holds the words.
        /// </summary>
        public void Answer(string words, DialogResult result = DialogResult.OK)
        {
            Form box = Dialog(words);
            windowThread.BeginInvoke((MethodInvoker)delegate { box.DialogResult = result; });
            WaitGone(box, words);
        }

        /// <summary>
        /// Waits until the dialog's loop has ended, so that the code after it has run, or, as Mono
        /// does when the answer opens the next dialog at once, until one that the test has not
        /// met yet shows over it.
        /// </summary>
        private void WaitGone(Form dialog, string what)
        {
            Wait(() => !dialog.Modal || Dialogs().Any(f => f != dialog && !seen.Contains(f)),
                "closing " + what, false);
        }

        public void Dispose()
        {
            Form[] open = On(() => Dialogs().ToArray());
            string[] left = On(() => open.Select(Describe).ToArray());
            foreach (Form dialog in open)
                On(() => dialog.DialogResult = DialogResult.Cancel);
            seen.AddRange(open);
            // The code after a closed dialog may not have run yet: the program is closed once the
            // loops of all the dialogs have ended, as a user's next key would find them.
            Wait(() => seen.All(d => !d.Modal), "the loops of the closed dialogs", false);
            if (!closed.WaitOne(0))
            {
                windowThread.BeginInvoke((MethodInvoker)delegate { Form.Close(); });
                Answer("Вы действительно желаете выйти?", DialogResult.Yes);
                WaitClosed();
            }
            Assert.True(left.Length == 0, "dialogs left open: " + string.Join(" | ", left));
        }

        /// <summary>
        /// Waits for the condition; fails after the timeout or, where no message box is awaited,
        /// as soon as one opens.
        /// </summary>
        private void Wait(Func<bool> condition, string what, bool failOnMessageBox)
        {
            for (int waited = 0; !On(condition); waited += 50)
            {
                string[] open = On(() => Dialogs().Select(Describe).ToArray());
                Assert.False(waited > Timeout || (failOnMessageBox && open.Any(d => d.StartsWith("MessageBoxForm"))),
                    "waiting for " + what + "; open: " + string.Join(" | ", open));
                Thread.Sleep(50);
            }
        }

        private System.Collections.Generic.IEnumerable<Form> Dialogs()
        {
            return Application.OpenForms.Cast<Form>().Where(f => !(f is ShipmentForm) && f.Visible).ToArray();
        }

        /// <summary>
        /// A dialog's type, caption and, for a message box, its text (which Mono's MessageBoxForm
        /// keeps in msgbox_text).
        /// </summary>
        private static string Describe(Form form)
        {
            return form.GetType().Name + ": " + form.Text + ": " + Field(form, "msgbox_text");
        }

        internal static object Field(object target, string name)
        {
            FieldInfo field = target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? null : field.GetValue(target);
        }
    }
}
