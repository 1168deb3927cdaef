// The OctaneRender viewport: the rendered image, zoom, play/pause, locks, pickers, render region and passes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    public class ViewportForm : Form
    {
        public Panel panel1;
        public PictureBox pictureBox1;
        public Button ViewportPlayButton;
        public Button ViewportPauseButton;
        public ComboBox zoomComboBox;
        public CheckBox cameraLockCheckBox;
        public CheckBox AutofocusCheckBox;
        public CheckBox pickWhiteBalanceCheckBox;
        public CheckBox pickMaterialCheckBox;
        public CheckBox pickRenderRegionCheckBox;
        public Label RenderStatisticsLabel1;
        public Label RenderStatisticsLabel2;
        public Label RenderStatisticsLabel3;

        /// <summary>
        /// Indexed like the zoom combo box items, so index 4, the "150%" entry, maps to 1.5.
        /// </summary>
        private static readonly float[] m_ZoomFactors = { 1.0f, 0.75f, 0.5f, 0.25f, 1.5f };
        /// <summary>
        /// Static, so the region persists across ViewportForm instances until cleared; it is stored
        /// in unzoomed image pixels produced by ToImagePoint.
        /// </summary>
        private static Rectangle m_RenderRegion = Rectangle.Empty;

        private CheckBox m_ChangeLockCheckBox;
        private ComboBox m_RenderPassComboBox;
        /// <summary>
        /// Maps each render pass combo index to the pin number passed to SetRenderPass; after
        /// SetupRenderPassCombobox, index 0 is Beauty with pin 0.
        /// </summary>
        private List<int> m_RenderPassPins = new List<int>();
        /// <summary>
        /// Pin of the pass currently shown, kept so that rebuilding the combo box can reselect it.
        /// </summary>
        private int m_RenderPass = 0;
        /// <summary>
        /// Restarted on every size change, so it ticks only once 300 ms have passed since the last
        /// change.
        /// </summary>
        private Timer m_ResizeTimer;
        /// <summary>
        /// Drag anchor in image pixels, meaningful only while m_DraggingRegion is true.
        /// </summary>
        private Point m_RegionStart;
        private bool m_DraggingRegion = false;

        public ViewportForm()
        {
            InitializeComponent();
            // The checkbox is set before its handler is attached, so this initial value is not
            // written back to the node.
            cameraLockCheckBox.Checked = RenderManager.GetCurrentRenderTargetNode().m_IsCameraLocked;
            cameraLockCheckBox.CheckedChanged += new EventHandler(cameraLockCheckBox_CheckedChanged);
            SetupRenderPassCombobox();
        }

        /// <summary>
        /// Builds the picture box inside an auto-scrolling panel, a wrapping toolbar on top and
        /// three statistics labels at the bottom. panel1 is added first, so WinForms docks it last
        /// and its Fill takes only the space the toolbar and statistics panel leave. Play starts
        /// disabled and Pause enabled. SizeChanged is subscribed only on Load, so sizing during
        /// construction does not start the resize timer.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Text = "OctaneRender Viewport";
            Size = new Size(800, 600);
            StartPosition = FormStartPosition.CenterScreen;

            panel1 = new Panel();
            panel1.Dock = DockStyle.Fill;
            panel1.AutoScroll = true;
            pictureBox1 = new PictureBox();
            pictureBox1.Location = new Point(0, 0);
            pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox1.MouseDown += new MouseEventHandler(pictureBox1_MouseDown);
            pictureBox1.MouseMove += new MouseEventHandler(pictureBox1_MouseMove);
            pictureBox1.MouseUp += new MouseEventHandler(pictureBox1_MouseUp);
            panel1.Controls.Add(pictureBox1);

            FlowLayoutPanel toolbar = new FlowLayoutPanel();
            toolbar.Dock = DockStyle.Top;
            toolbar.AutoSize = true;
            toolbar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            toolbar.WrapContents = true;

            ViewportPlayButton = AddButton(toolbar, "Play");
            ViewportPlayButton.Enabled = false;
            ViewportPlayButton.Click += new EventHandler(PlayPauseButton_Click);
            ViewportPauseButton = AddButton(toolbar, "Pause");
            ViewportPauseButton.Click += new EventHandler(PlayPauseButton_Click);
            Button refreshButton = AddButton(toolbar, "Refresh");
            refreshButton.Click += new EventHandler(RefreshButton_Click);

            zoomComboBox = new ComboBox();
            zoomComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            zoomComboBox.Width = 60;
            zoomComboBox.Items.AddRange(new object[] { "100%", "75%", "50%", "25%", "150%" });
            zoomComboBox.SelectedIndex = 0;
            zoomComboBox.SelectedIndexChanged += new EventHandler(zoomComboBox_SelectedIndexChanged);
            toolbar.Controls.Add(zoomComboBox);

            m_RenderPassComboBox = new ComboBox();
            m_RenderPassComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_RenderPassComboBox.Width = 120;
            toolbar.Controls.Add(m_RenderPassComboBox);

            cameraLockCheckBox = AddCheckBox(toolbar, "Lock camera");
            m_ChangeLockCheckBox = AddCheckBox(toolbar, "Lock changes");
            m_ChangeLockCheckBox.CheckedChanged += new EventHandler(m_ChangeLockCheckBox_CheckedChanged);
            AutofocusCheckBox = AddCheckBox(toolbar, "Pick focus");
            pickWhiteBalanceCheckBox = AddCheckBox(toolbar, "Pick white balance");
            pickMaterialCheckBox = AddCheckBox(toolbar, "Pick material");
            pickRenderRegionCheckBox = AddCheckBox(toolbar, "Render region");
            AutofocusCheckBox.CheckedChanged += new EventHandler(PickModeCheckBox_CheckedChanged);
            pickWhiteBalanceCheckBox.CheckedChanged += new EventHandler(PickModeCheckBox_CheckedChanged);
            pickMaterialCheckBox.CheckedChanged += new EventHandler(PickModeCheckBox_CheckedChanged);
            pickRenderRegionCheckBox.CheckedChanged += new EventHandler(PickModeCheckBox_CheckedChanged);

            Panel statisticsPanel = new Panel();
            statisticsPanel.Dock = DockStyle.Bottom;
            statisticsPanel.Height = 60;
            RenderStatisticsLabel1 = AddStatisticsLabel(statisticsPanel, 2);
            RenderStatisticsLabel2 = AddStatisticsLabel(statisticsPanel, 21);
            RenderStatisticsLabel3 = AddStatisticsLabel(statisticsPanel, 40);

            Controls.Add(panel1);
            Controls.Add(toolbar);
            Controls.Add(statisticsPanel);

            m_ResizeTimer = new Timer();
            m_ResizeTimer.Interval = 300;
            m_ResizeTimer.Tick += new EventHandler(m_ResizeTimer_Tick);
            Load += delegate
            {
                SizeChanged += delegate
                {
                    m_ResizeTimer.Stop();
                    m_ResizeTimer.Start();
                };
            };
            FormClosed += new FormClosedEventHandler(ViewportForm_FormClosed);
            ResumeLayout(false);
            PerformLayout();
        }

        private static Button AddButton(FlowLayoutPanel toolbar, string text)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = 60;
            toolbar.Controls.Add(button);
            return button;
        }

        private static CheckBox AddCheckBox(FlowLayoutPanel toolbar, string text)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Text = text;
            checkBox.AutoSize = true;
            toolbar.Controls.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// Callers place the labels at fixed y offsets inside the 60-pixel statistics panel.
        /// </summary>
        private static Label AddStatisticsLabel(Panel panel, int y)
        {
            Label label = new Label();
            label.AutoSize = true;
            label.Location = new Point(4, y);
            panel.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Exposes the change-lock box; unchecking it also calls UpdateChangeManager(false) through
        /// its handler.
        /// </summary>
        public bool IsChangeLocked()
        {
            return m_ChangeLockCheckBox.Checked;
        }

        /// <summary>
        /// Falls back to 1.0 for an out-of-range index such as -1 when nothing is selected, so
        /// ToImagePoint never divides by zero.
        /// </summary>
        private static float GetZoomFactor(int index)
        {
            return (index >= 0 && index < m_ZoomFactors.Length) ? m_ZoomFactors[index] : 1.0f;
        }

        //////////////////
        // RENDER PASSES
        //////////////////

        public void SetupRenderPassCombobox()
        {
            // The handler is detached while the list is rebuilt, so clearing and reselecting items
            // does not call SetRenderPass for each intermediate selection; removing with a new
            // delegate instance works because delegates compare equal by target and method.
            m_RenderPassComboBox.SelectedIndexChanged -= new EventHandler(m_RenderPassComboBox_SelectedIndexChanged);
            m_RenderPassComboBox.Items.Clear();
            m_RenderPassPins.Clear();
            m_RenderPassComboBox.Items.Add("Beauty");
            m_RenderPassPins.Add(0);
            Node renderPasses = RenderManager.GetCurrentRenderTargetNode().GetChildNode("renderPasses");
            if (renderPasses != null)
            {
                int pin = 1;
                // Pin numbers count every child of renderPasses from 1, including the ones
                // skipped, so a pass keeps its pin when earlier passes are off; children [bool
                // off, bool on] give the listed pass pin 2.
                for (Node child = renderPasses.m_FirstChild; child != null; child = child.m_NextSibling, pin++)
                {
                    // Only bool pins whose x value is nonzero become selectable passes.
                    if (child.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_BOOL && child.m_NodeValueInt3.x != 0)
                    {
                        m_RenderPassComboBox.Items.Add(child.m_PinName);
                        m_RenderPassPins.Add(pin);
                    }
                }
            }
            // Reselects the previous pass if it is still listed; otherwise IndexOf returns -1,
            // which Max turns into 0, Beauty.
            int index = Math.Max(0, m_RenderPassPins.IndexOf(m_RenderPass));
            m_RenderPassComboBox.SelectedIndex = index;
            // Reattached only after SelectedIndex is assigned, so that assignment does not run the
            // handler.
            m_RenderPassComboBox.SelectedIndexChanged += new EventHandler(m_RenderPassComboBox_SelectedIndexChanged);
            // If the previous pass is no longer listed, the fallback is sent to Octane here,
            // because the handler did not see the selection change.
            if (m_RenderPassPins[index] != m_RenderPass)
            {
                m_RenderPass = m_RenderPassPins[index];
                OctaneWrapper.SetRenderPass(m_RenderPass);
            }
        }

        private void m_RenderPassComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // SelectedIndex indexes m_RenderPassPins directly; SetupRenderPassCombobox fills
                // both lists in step.
                m_RenderPass = m_RenderPassPins[m_RenderPassComboBox.SelectedIndex];
                OctaneWrapper.SetRenderPass(m_RenderPass);
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("m_RenderPassComboBox_SelectedIndexChanged", ex);
            }
        }

        //////////////////
        // RENDER REGION
        //////////////////

        public static void DrawRenderRegion(Bitmap bm)
        {
            // An empty or zero-sized region draws nothing.
            if (m_RenderRegion.Width <= 0 || m_RenderRegion.Height <= 0)
            {
                return;
            }
            // The region is in image pixels and is scaled by the viewport form's current zoom; at
            // 50%, X=100 is drawn at 50.
            float zoom = GetZoomFactor(UiManager.GetViewportForm().zoomComboBox.SelectedIndex);
            using (Graphics g = Graphics.FromImage(bm))
            using (Pen pen = new Pen(Color.Yellow, 1))
            {
                g.DrawRectangle(pen, (int)(m_RenderRegion.X * zoom), (int)(m_RenderRegion.Y * zoom),
                    (int)(m_RenderRegion.Width * zoom), (int)(m_RenderRegion.Height * zoom));
            }
        }

        /// <summary>
        /// Resets the shared region, disables the region in Octane and pushes the change with
        /// UpdateChangeManager(true).
        /// </summary>
        private static void ClearRenderRegion()
        {
            m_RenderRegion = Rectangle.Empty;
            OctaneWrapper.SetRenderRegion(false, 0, 0, 0, 0);
            RenderManager.UpdateChangeManager(true);
        }

        private Point ToImagePoint(MouseEventArgs e)
        {
            // Divides by the zoom and truncates, so a click at x=150 at 75% maps to image x=200.
            float zoom = GetZoomFactor(zoomComboBox.SelectedIndex);
            return new Point((int)(e.X / zoom), (int)(e.Y / zoom));
        }

        private void RefreshImage()
        {
            // Does nothing until the picture box has an image; otherwise UiManager redraws the
            // render bitmap.
            if (pictureBox1.Image != null)
            {
                UiManager.RefreshRenderBitmap();
            }
        }

        //////////////////
        // MOUSE
        //////////////////

        private void pictureBox1_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                // A drag starts only with the left button while UiManager reports render region
                // mode.
                if (e.Button == MouseButtons.Left && UiManager.IsInRenderRegionMode())
                {
                    m_RegionStart = ToImagePoint(e);
                    m_DraggingRegion = true;
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("pictureBox1_MouseDown", ex);
            }
        }

        private void pictureBox1_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (m_DraggingRegion)
                {
                    Point p = ToImagePoint(e);
                    // Normalises the drag so it works in any direction, and clamps only the left
                    // and top edges at 0. Start (50,40) with the mouse at (-10,90) gives left 0,
                    // top 40, right 50, bottom 90.
                    m_RenderRegion = Rectangle.FromLTRB(Math.Max(0, Math.Min(p.X, m_RegionStart.X)), Math.Max(0, Math.Min(p.Y, m_RegionStart.Y)),
                        Math.Max(p.X, m_RegionStart.X), Math.Max(p.Y, m_RegionStart.Y));
                    RefreshImage();
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("pictureBox1_MouseMove", ex);
            }
        }

        private void pictureBox1_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                // Releases of other buttons are ignored.
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                Point p = ToImagePoint(e);
                if (m_DraggingRegion)
                {
                    // Runs the move logic for the final mouse position; this must happen before
                    // m_DraggingRegion is reset, or that method would skip the update.
                    pictureBox1_MouseMove(sender, e);
                    m_DraggingRegion = false;
                    // A click without movement leaves a zero-size region, which clears any region
                    // instead of sending an empty one to Octane.
                    if (m_RenderRegion.Width > 0 && m_RenderRegion.Height > 0)
                    {
                        OctaneWrapper.SetRenderRegion(true, m_RenderRegion.X, m_RenderRegion.Y, m_RenderRegion.Width, m_RenderRegion.Height);
                        RenderManager.UpdateChangeManager(true);
                    }
                    else
                    {
                        ClearRenderRegion();
                    }
                    RefreshImage();
                    // Returning here keeps a finished drag from also being treated as a pick.
                    return;
                }
                // Outside a drag, the release point is passed to all three pick methods; UiManager
                // decides which of them acts.
                UiManager.PickFocus(p.X, p.Y);
                UiManager.PickWhiteBalance(p.X, p.Y);
                UiManager.PickMaterial(p.X, p.Y);
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("pictureBox1_MouseUp", ex);
            }
        }

        //////////////////
        // CONTROLS
        //////////////////

        private void PickModeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                CheckBox changed = (CheckBox)sender;
                // Makes the four pick modes mutually exclusive. Each uncheck re-enters this
                // handler with Checked false, so switching away from render region mode also
                // clears an existing region.
                if (changed.Checked)
                {
                    foreach (CheckBox other in new CheckBox[] { AutofocusCheckBox, pickWhiteBalanceCheckBox, pickMaterialCheckBox, pickRenderRegionCheckBox })
                    {
                        if (other != changed)
                        {
                            other.Checked = false;
                        }
                    }
                }
                else if (changed == pickRenderRegionCheckBox && m_RenderRegion != Rectangle.Empty)
                {
                    // Turning region mode off cancels any drag in progress and clears the region
                    // both locally and in Octane.
                    m_DraggingRegion = false;
                    ClearRenderRegion();
                    RefreshImage();
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("PickModeCheckBox_CheckedChanged", ex);
            }
        }

        private void PlayPauseButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Play and Pause share this handler; the sender decides the action.
                bool pause = (sender == ViewportPauseButton);
                if (pause)
                {
                    OctaneWrapper.PauseRendering();
                }
                else
                {
                    OctaneWrapper.ContinueRendering();
                }
                // After a pause only continue is enabled, and after a continue only pause.
                UiManager.SetContinueButtonEnabled(pause);
                UiManager.SetPauseButtonEnabled(!pause);
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("PlayPauseButton_Click", ex);
            }
        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            try
            {
                RenderManager.MenuCommand_Refresh();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("RefreshButton_Click", ex);
            }
        }

        private void zoomComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                RefreshImage();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("zoomComboBox_SelectedIndexChanged", ex);
            }
        }

        private void cameraLockCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Writes the lock flag straight onto the current render target node, the same
                // field the constructor read.
                RenderManager.GetCurrentRenderTargetNode().m_IsCameraLocked = cameraLockCheckBox.Checked;
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("cameraLockCheckBox_CheckedChanged", ex);
            }
        }

        private void m_ChangeLockCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Only unchecking acts, by calling UpdateChangeManager(false); checking only
                // changes the state IsChangeLocked reports.
                if (!m_ChangeLockCheckBox.Checked)
                {
                    RenderManager.UpdateChangeManager(false);
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("m_ChangeLockCheckBox_CheckedChanged", ex);
            }
        }

        //////////////////
        // FORM
        //////////////////

        private void m_ResizeTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopping first makes each burst of resizing produce one tick.
                m_ResizeTimer.Stop();
                // While the resolution is locked, resizing changes only the window, not the render
                // pins.
                if (!UiManager.IsResolutionLocked())
                {
                    RenderManager.SetResolutionAndCameraPins();
                    RenderManager.UpdateChangeManager(true);
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("m_ResizeTimer_Tick", ex);
            }
        }

        private void ViewportForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                m_ResizeTimer.Stop();
                // Clears the static region so a later viewport starts without it; Octane is told
                // only if a region existed, and unlike ClearRenderRegion no change update is sent
                // before rendering stops.
                if (m_RenderRegion != Rectangle.Empty)
                {
                    m_RenderRegion = Rectangle.Empty;
                    OctaneWrapper.SetRenderRegion(false, 0, 0, 0, 0);
                }
                RenderManager.StopRender();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("ViewportForm_FormClosed", ex);
            }
        }
    }
}
