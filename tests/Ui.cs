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
    /// ShipmentForm as Program runs it, on a window thread of its own; the test works it from
    /// outside as a user: text in its boxes, keys, scans and answers to its dialogs. A dialog that
    /// the test does not wait for fails the test.
    /// </summary>
    public sealed class Ui : IDisposable
    {
        private static readonly ScanInput scanner = new ScanInput();
        private const int Timeout = 10000;
        public readonly ShipmentForm Form;

        static Ui()
        {
            Console.SetIn(scanner);
        }

        public Ui()
        {
            ShipmentForm created = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread thread = new Thread(delegate()
            {
                created = new ShipmentForm();
                created.Shown += delegate { shown.Set(); };
                Application.Run(created);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.WaitOne(Timeout), "the window did not open");
            Form = created;
        }

        public T On<T>(Func<T> read)
        {
            return (T)Form.Invoke(read);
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
            Form.BeginInvoke((MethodInvoker)delegate { onKeyDown.Invoke(Find(name, form), new object[] { new KeyEventArgs(key) }); });
        }

        public void Scan(string code)
        {
            scanner.Lines.Add(code);
        }

        /// <summary>
        /// Waits until the form has signed in: only then is scanning started.
        /// </summary>
        public void WaitSignedIn()
        {
            WaitFor(() => (bool)Field(Field(Form, "ScanAPI"), "scanning"), "signing in");
        }

        public void WaitFor(Func<bool> condition, string what)
        {
            for (int waited = 0; !On(condition); waited += 50)
            {
                string[] open = Dialogs().Where(f => f.GetType().Name == "MessageBoxForm").Select(Describe).ToArray();
                Assert.False(open.Length > 0 || waited > Timeout, "waiting for " + what + "; open: " + string.Join(" | ", Dialogs().Select(Describe)));
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Waits for a dialog whose text holds the words and returns it.
        /// </summary>
        public Form Dialog(string words)
        {
            Form found = null;
            WaitForDialog(() => (found = Dialogs().FirstOrDefault(f => Describe(f).Contains(words))) != null, words);
            return found;
        }

        /// <summary>
        /// Answers the message box whose text holds the words.
        /// </summary>
        public void Answer(string words, DialogResult result = DialogResult.OK)
        {
            Form box = Dialog(words);
            On(() => box.DialogResult = result);
            WaitForDialog(() => !box.Visible, "closing " + words);
        }

        public void Dispose()
        {
            string[] left = On(() => Dialogs().Select(Describe).ToArray());
            if (On(() => !Form.IsDisposed && Form.Visible))
            {
                foreach (Form dialog in On(() => Dialogs().ToArray()))
                    On(() => dialog.DialogResult = DialogResult.Cancel);
                Form.BeginInvoke((MethodInvoker)delegate { Form.Close(); });
                Answer("Вы действительно желаете выйти?", DialogResult.Yes);
            }
            Assert.True(left.Length == 0, "dialogs left open: " + string.Join(" | ", left));
        }

        private void WaitForDialog(Func<bool> condition, string what)
        {
            for (int waited = 0; !On(condition); waited += 50)
            {
                Assert.False(waited > Timeout, "waiting for " + what + "; open: " + string.Join(" | ", On(() => Dialogs().Select(Describe).ToArray())));
                Thread.Sleep(50);
            }
        }

        private System.Collections.Generic.IEnumerable<Form> Dialogs()
        {
            return Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).ToArray();
        }

        /// <summary>
        /// A dialog's name, caption and, for a message box, its text.
        /// </summary>
        private static string Describe(Form form)
        {
            return form.Name + ": " + form.Text + ": " + Field(form, "msgbox_text");
        }

        internal static object Field(object target, string name)
        {
            FieldInfo field = target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? null : field.GetValue(target);
        }
    }
}
