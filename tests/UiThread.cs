using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Cysarel.OctaneRender.AutoCADPlugin.Tests
{
    // Runs test code on one WinForms thread (the plug-in's forms, timers and message boxes live there)
    // and closes the message boxes it meets, recording their text.
    public static class UiThread
    {
        /// <summary>
        /// Set on the UI thread before ready is signalled, so Invoke never runs before it exists.
        /// </summary>
        private static Control m_Invoker;
        /// <summary>
        /// Texts of the message boxes closed so far, in order. Tests clear it before checking.
        /// </summary>
        public static List<string> Messages = new List<string>();
        // the file name the next open or save file dialog answers with (null: such a dialog is cancelled)
        public static string FileName;

        public static void Run(Action action)
        {
            if (m_Invoker == null)
            {
                ManualResetEvent ready = new ManualResetEvent(false);
                Thread thread = new Thread(() =>
                {
                    Form mainWindow = new Form { Text = "AutoCAD main window", Width = 1200, Height = 800 };
                    mainWindow.Show();
                    m_Invoker = mainWindow;
                    // A WinForms timer ticks on this thread even while a modal box runs its own
                    // message loop, so boxes shown inside an action are closed every 100 ms.
                    System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
                    closer.Tick += (s, e) => CloseMessageBoxes();
                    closer.Start();
                    ready.Set();
                    Application.Run();
                });
                // A background thread lets the test process exit while Application.Run is still
                // looping.
                thread.IsBackground = true;
                // WinForms controls and the common file dialogs need a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.WaitOne();
            }
            Exception failure = null;
            // Invoke blocks until the action returns. Its exception is rethrown on the test thread
            // with the original as inner exception.
            m_Invoker.Invoke(new Action(() =>
            {
                try { action(); }
                catch (Exception ex) { failure = ex; }
            }));
            if (failure != null)
            {
                throw new Exception(failure.Message, failure);
            }
        }

        // pumps the UI thread's messages for a while (render timers, message boxes)
        public static void Pump(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                // Called from inside Run this is already the UI thread, so DoEvents runs its
                // timers and closes its boxes. The sleep avoids a busy spin.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // every control inside the parent, at any depth
        public static IEnumerable<Control> Controls(Control parent)
        {
            // Depth first, without the parent itself.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        private static void CloseMessageBoxes()
        {
            // Copied first because closing a form changes OpenForms during the loop.
            foreach (Form form in new List<Form>(Application.OpenForms.Cast<Form>()))
            {
                // The exact type and the editable DropDown style pick out the file name box,
                // skipping derived or fixed-list combos.
                ComboBox fileNameBox = Controls(form).OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                Button accept = Controls(form).OfType<Button>().FirstOrDefault(b => b.Text == "Open" || b.Text == "Save");
                if (form.GetType().Name == "DialogForm" && accept != null && fileNameBox != null)
                {
                    if (FileName == null)
                    {
                        form.DialogResult = DialogResult.Cancel;
                        continue;
                    }
                    fileNameBox.Text = FileName;
                    // Reset so one name answers only one dialog.
                    FileName = null;
                    // after this tick, so that a message box the dialog shows is closed by the next one
                    form.BeginInvoke(new Action(accept.PerformClick));
                }
                else if (form.GetType().Name.Contains("MessageBox"))
                {
                    // Uses the box's private text field where the form has one, else its caption.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Messages.Add(text != null ? (string)text.GetValue(form) : form.Text);
                    form.Close();
                }
            }
        }
    }
}
