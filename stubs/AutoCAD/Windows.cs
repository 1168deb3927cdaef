// Plain stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Windows), not AutoCAD: a palette set is a tool window docked in the host's main form.
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides
    {
        Left = 0x1000,
        Right = 0x2000
    }

    public class Window : DisposableWrapper
    {
        private readonly Form m_Form;

        internal Window(Form form)
        {
            m_Form = form;
        }

        public virtual IntPtr Handle
        {
            get { return m_Form == null ? IntPtr.Zero : m_Form.Handle; }
        }
    }

    public class Palette
    {
        internal Palette()
        {
        }
    }

    public enum StateEventIndex
    {
        Show,
        Hide
    }

    public class PaletteSetStateEventArgs : EventArgs
    {
        public PaletteSetStateEventArgs(StateEventIndex newState)
        {
            NewState = newState;
        }

        public StateEventIndex NewState { get; private set; }
    }

    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    // Shown docked at the right side of the host's main form; its close box hides it, as AutoCAD's does.
    public class PaletteSet : Window
    {
        private readonly Form m_Form;
        private bool m_RolledUp;

        public PaletteSet(string name) : base(null)
        {
            m_Form = new Form();
            m_Form.Text = name;
            m_Form.TopLevel = false;
            m_Form.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            m_Form.Dock = DockStyle.Right;
            m_Form.Width = 300;
            m_Form.FormClosing += (sender, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Visible = false;
                    if (StateChanged != null)
                    {
                        m_Form.Parent.BeginInvoke(new Action(() => StateChanged(this, new PaletteSetStateEventArgs(StateEventIndex.Hide))));
                    }
                }
            };
        }

        public event PaletteSetStateEventHandler StateChanged;

        /// <summary>
        /// Both are only stored; in AutoCAD they set the sides it may dock to and whether it keeps
        /// focus.
        /// </summary>
        public DockSides DockEnabled { get; set; }
        public bool KeepFocus { get; set; }

        public override IntPtr Handle
        {
            get { return m_Form.Handle; }
        }

        public Size Size
        {
            get { return m_Form.Size; }
            set { m_Form.Size = value; }
        }

        public bool Visible
        {
            get { return m_Form.Visible; }
            set
            {
                if (value && m_Form.Parent == null && Application.OpenForms.Count > 0)
                {
                    Form main = Application.OpenForms[0];
                    main.Controls.Add(m_Form);
                    m_Form.SendToBack();
                }
                m_Form.Visible = value;
            }
        }

        // Rolled up, only the title bar stays.
        public bool RolledUp
        {
            get { return m_RolledUp; }
            set
            {
                m_RolledUp = value;
                foreach (Control control in m_Form.Controls)
                {
                    control.Visible = !value;
                }
            }
        }

        /// <summary>
        /// The name is ignored and each control fills the form, so a second control overlaps the
        /// first; AutoCAD adds each control as its own named tab.
        /// </summary>
        public Palette Add(string name, Control control)
        {
            control.Dock = DockStyle.Fill;
            m_Form.Controls.Add(control);
            return new Palette();
        }

        public void Close()
        {
            Dispose();
        }

        protected override void DeleteUnmanagedObject()
        {
            if (m_Form.Parent != null)
            {
                m_Form.Parent.Controls.Remove(m_Form);
            }
            m_Form.Dispose();
        }
    }
}
