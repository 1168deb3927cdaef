/*
 * Static hub that connects the AutoCAD palette holding SetupForm and the floating ViewportForm to
 * the Octane engine and RenderManager. Init must run first, because GetConfiguration and the
 * Configuration property read m_Configuration. Most helpers dereference m_SetupForm or
 * m_ViewportForm without a check, so they assume the form exists. ShowSetupForm starts the engine
 * once, builds the setup form and palette and loads scene data; ShowViewportForm then needs a 3D
 * perspective view and starts rendering. Frames arrive through SetRenderBitmap, which keeps a
 * full-size copy so RefreshRenderBitmap can redraw at a new zoom without a new frame.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;


namespace Cysarel.OctaneRender.AutoCADPlugin {
    public class UiManager {
        /// <summary>
        /// Set only after SharedStart succeeds, so LoadOctane starts the engine at most once per
        /// process; a failed start leaves it false, and the next ShowSetupForm tries again.
        /// </summary>
        private static bool m_OctaneStarted = false;
        /// <summary>
        /// Set true by AuthenticateOctane, which ShowSetupForm calls each time it builds a new
        /// palette.
        /// </summary>
        public static bool m_OctaneAuthenticated = false;
        // ui
        public static int viewportPadding = 6;
        /// <summary>
        /// Replaced with a new instance each time ShowSetupForm builds a palette; set back to null
        /// by Init and SetupWindowDispose.
        /// </summary>
        public static SetupForm m_SetupForm = null;
        /// <summary>
        /// Created by ShowViewportForm; a closed form stays referenced but is disposed, which is
        /// what IsViewportOpen tests.
        /// </summary>
        public static ViewportForm m_ViewportForm = null;
        /// <summary>
        /// Requires Init to have run, since it reads through m_Configuration.
        /// </summary>
        public static ConfigurationData Configuration { get { return GetConfiguration().m_ConfigurationData; } }
        public static Configuration m_Configuration = null;

        //fast renderbitmap access
        private static Bitmap m_ScaledRenderBitmap = null;
        /// <summary>
        /// Unscaled copy of the last frame given to SetRenderBitmap; RefreshRenderBitmap derives
        /// the scaled image from it, so it must be set before any refresh.
        /// </summary>
        private static Bitmap m_FullSizeRenderBitmap = null;

        //AutoCAD
        public static PaletteSet m_SetupFormPalette = null;

        /// <summary>
        /// Resets both form references and creates a fresh Configuration; m_SetupFormPalette and
        /// m_OctaneStarted are left as they are.
        /// </summary>
        public static void Init() {
            m_SetupForm = null;
            m_ViewportForm = null;
            m_Configuration = new Configuration();
        }

        //////////////
        // GETTERS
        //////////////

        public static SetupForm GetSetupForm() {
            return m_SetupForm;
        }

        public static ViewportForm GetViewportForm() {
            return m_ViewportForm;
        }

        public static Configuration GetConfiguration() {
            return m_Configuration;
        }

        /// <summary>
        /// The stack trace comes before the message in one modal box, with method prefixed only as
        /// a label.
        /// </summary>
        public static void DisplayException(string method, System.Exception ex) {
            System.Windows.Forms.MessageBox.Show("Exception in " + method + " " + ex.StackTrace + " " + ex.Message);
        }

        /// <summary>
        /// Reads the live checkbox, not the saved configuration value;
        /// SaveResolutionLockToConfiguration copies it across.
        /// </summary>
        public static bool IsResolutionLocked() {
            return GetSetupForm().resolutionLockCheckBox.Checked;
        }

        /// <summary>
        /// Short-circuits, so a closed or never-opened viewport reports false instead of being
        /// dereferenced.
        /// </summary>
        public static bool IsInChangeLockMode() {
            return IsViewportOpen() && GetViewportForm().IsChangeLocked();
        }

        ////////////////
        // EVENTS
        ////////////////

        public static void SetContinueButtonEnabled(bool enabled) {
            GetViewportForm().ViewportPlayButton.Enabled = enabled;
        }

        public static void SetPauseButtonEnabled(bool enabled) {
            GetViewportForm().ViewportPauseButton.Enabled = enabled;
        }

        public static void SetActivationStatus() {
            GetSetupForm().SetActivationStatus();
        }

        /// <summary>
        /// Pushes each device's two checkbox states to Octane by index, so m_CudaCheckBoxes and
        /// m_CudaPriorityCheckBoxes need at least GetDeviceCount entries in device order; the
        /// config is saved once after the loop.
        /// </summary>
        public static void ApplyCudaDevices() {
            int nDevices = OctaneWrapper.GetDeviceCount();
            for (int i = 0; i < nDevices; i++) {
                OctaneWrapper.SetDeviceRenderActivity(i, GetSetupForm().m_CudaCheckBoxes[i].Checked);
                OctaneWrapper.SetDeviceUsesRenderPriority(i, GetSetupForm().m_CudaPriorityCheckBoxes[i].Checked);
            }
            OctaneWrapper.SaveDeviceRenderConfig();
        }

        ///////////////////////////
        // SETUP/VIEWPORT
        ///////////////////////////

        public static bool IsViewportOpen() {
            // A closed form is disposed but still referenced, so both checks are needed.
            return (GetViewportForm() != null && !GetViewportForm().IsDisposed);
        }

        public static bool IsSetupWindowOpen() {
            return (GetSetupForm() != null && !GetSetupForm().IsDisposed);
        }

        /// <summary>
        /// Measured from panel1 rather than from the form itself.
        /// </summary>
        public static int GetViewportWidth() {
            return GetViewportForm().panel1.Width;
        }

        public static int GetViewportHeight() {
            return GetViewportForm().panel1.Height;
        }

        public static void CloseViewport() {
            if (IsViewportOpen()) {
                GetViewportForm().Close();
            }
        }

        /// <summary>
        /// The order matters: the viewport is closed while the setup form still exists, and
        /// CleanUpPriorToClosing runs before the palette that hosts the form is hidden and closed.
        /// </summary>
        public static void CloseSetupWindow() {
            if (IsViewportOpen()) {
                CloseViewport();
            }
            if (IsSetupWindowOpen()) {
                GetSetupForm().CleanUpPriorToClosing();
            }
            if (m_SetupFormPalette != null && !m_SetupFormPalette.IsDisposed) {
                m_SetupFormPalette.Visible = false;
                m_SetupFormPalette.Close();
                // Only marks the form hidden; the form object is disposed by SetupWindowDispose,
                // not here.
                GetSetupForm().IsSetupFormVisible = false;
            }
        }

        ///////////////
        // RENDERING
        ///////////////

        public static void SetRenderBitmap(Bitmap bm) {
            // Both cached bitmaps are released before being replaced by fresh clones of bm, and
            // the forced collection lets GDI+ memory from the old images be freed promptly; bm
            // itself stays with the caller.
            if (m_ScaledRenderBitmap != null) m_ScaledRenderBitmap.Dispose();
            if (m_FullSizeRenderBitmap != null) m_FullSizeRenderBitmap.Dispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Two independent clones: the scaled one is painted over below, while the full-size
            // one stays untouched for RefreshRenderBitmap.
            m_ScaledRenderBitmap = (Bitmap)bm.Clone();
            m_FullSizeRenderBitmap = (Bitmap)bm.Clone();

            //draw image resized
            Graphics g = Graphics.FromImage(m_ScaledRenderBitmap);
            Int32 imageWidth = m_ScaledRenderBitmap.Width;
            Int32 imageHeight = m_ScaledRenderBitmap.Height;
            // The zoom index scales the drawn image while the canvas keeps the frame's size; index
            // 0 or any unlisted index means 100%. Example: an 800x600 frame at index 2 is drawn
            // 400x300 in the top-left corner, and at index 4 it is drawn 1200x900 and cropped by
            // the canvas to 800x600.
            switch (GetViewportForm().zoomComboBox.SelectedIndex) {
                case 1:
                    imageWidth = m_ScaledRenderBitmap.Width * 3 / 4;
                    imageHeight = m_ScaledRenderBitmap.Height * 3 / 4;
                    break;
                case 2:
                    imageWidth = m_ScaledRenderBitmap.Width / 2;
                    imageHeight = m_ScaledRenderBitmap.Height / 2;
                    break;
                case 3:
                    imageWidth = m_ScaledRenderBitmap.Width / 4;
                    imageHeight = m_ScaledRenderBitmap.Height / 4;
                    break;
                case 4:
                    imageWidth = (Int32)(m_ScaledRenderBitmap.Width * 1.5);
                    imageHeight = (Int32)(m_ScaledRenderBitmap.Height * 1.5);
                    break;
            }
            // The clone still holds the full frame, so the whole canvas is cleared to the setup
            // form's background colour before the zoomed image is drawn; otherwise the original
            // frame would show around a zoomed-out image.
            Brush brush = new SolidBrush(GetSetupForm().BackColor);
            g.FillRectangle(brush, 0, 0, m_ScaledRenderBitmap.Width, m_ScaledRenderBitmap.Height);
            g.DrawImage(bm, new Rectangle(0, 0, imageWidth, imageHeight));

            //draw locked resolution
            Int32 fullWidth = m_ScaledRenderBitmap.Width;
            // Width held in the render target's resolution node. When the frame is wider, the
            // strip to its right, down to the scaled image height, is painted with the background.
            // Example: a frame 1000 wide with a resolution of 800 at 100% zoom gets columns 800 to
            // 999 blanked.
            Int32 lockedWidth = RenderManager.GetCurrentRenderTargetNode().GetChildNode("resolution").m_NodeValueInt3.x;
            if (fullWidth != lockedWidth) {
                g.FillRectangle(brush, lockedWidth, 0, fullWidth - lockedWidth, imageHeight);
            }
            // The render region overlay is drawn last so it sits above both the image and the
            // blanked strip; the picture box then displays the cached bitmap, which is why it is
            // only disposed when replaced.
            ViewportForm.DrawRenderRegion(m_ScaledRenderBitmap);
            GetViewportForm().pictureBox1.Image = m_ScaledRenderBitmap;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Rebuilds the displayed image from m_FullSizeRenderBitmap at the current zoom, so a zoom
        /// change needs no new frame; SetRenderBitmap must have run at least once, because the
        /// clone source is read without a null check.
        /// </summary>
        public static void RefreshRenderBitmap() {
            if (m_ScaledRenderBitmap != null) m_ScaledRenderBitmap.Dispose();
            m_ScaledRenderBitmap = (Bitmap)m_FullSizeRenderBitmap.Clone();

            //draw image resized
            Graphics g = Graphics.FromImage(m_ScaledRenderBitmap);
            Int32 imageWidth = m_ScaledRenderBitmap.Width;
            Int32 imageHeight = m_ScaledRenderBitmap.Height;
            switch (GetViewportForm().zoomComboBox.SelectedIndex) {
                case 1:
                    imageWidth = m_ScaledRenderBitmap.Width * 3 / 4;
                    imageHeight = m_ScaledRenderBitmap.Height * 3 / 4;
                    break;
                case 2:
                    imageWidth = m_ScaledRenderBitmap.Width / 2;
                    imageHeight = m_ScaledRenderBitmap.Height / 2;
                    break;
                case 3:
                    imageWidth = m_ScaledRenderBitmap.Width / 4;
                    imageHeight = m_ScaledRenderBitmap.Height / 4;
                    break;
                case 4:
                    imageWidth = (Int32)(m_ScaledRenderBitmap.Width * 1.5);
                    imageHeight = (Int32)(m_ScaledRenderBitmap.Height * 1.5);
                    break;
            }
            Brush brush = new SolidBrush(GetSetupForm().BackColor);
            g.FillRectangle(brush, 0, 0, m_ScaledRenderBitmap.Width, m_ScaledRenderBitmap.Height);
            g.DrawImage(m_FullSizeRenderBitmap, new Rectangle(0, 0, imageWidth, imageHeight));

            //draw locked resolution
            Int32 fullWidth = m_ScaledRenderBitmap.Width;
            Int32 lockedWidth = RenderManager.GetCurrentRenderTargetNode().GetChildNode("resolution").m_NodeValueInt3.x;
            if (fullWidth != lockedWidth) {
                g.FillRectangle(brush, lockedWidth, 0, fullWidth - lockedWidth, imageHeight);
            }
            g.Dispose();
            brush.Dispose();
            ViewportForm.DrawRenderRegion(m_ScaledRenderBitmap);
            GetViewportForm().pictureBox1.Image = m_ScaledRenderBitmap;
        }

        public static void SetStatisticsLine1(string str) {
            GetViewportForm().RenderStatisticsLabel1.Text = str;
        }

        public static void SetStatisticsLine2(string str) {
            GetViewportForm().RenderStatisticsLabel2.Text = str;
        }

        public static void SetStatisticsLine3(string str) {
            GetViewportForm().RenderStatisticsLabel3.Text = str;
        }

        /// <summary>
        /// Each pick-mode query reads a viewport checkbox directly and so needs an open viewport;
        /// the Pick methods below check them before acting.
        /// </summary>
        public static bool IsInPickFocusMode() {
            return GetViewportForm().AutofocusCheckBox.Checked;
        }

        public static bool IsInPickMaterialMode() {
            return GetViewportForm().pickMaterialCheckBox.Checked;
        }

        public static bool IsInPickWhiteBalanceMode() {
            return GetViewportForm().pickWhiteBalanceCheckBox.Checked;
        }

        public static bool IsInRenderRegionMode() {
            return GetViewportForm().pickRenderRegionCheckBox.Checked;
        }

        /// <summary>
        /// Asks Octane for the depth under viewport pixel (x, y); a result of 0 is treated as no
        /// hit and ignored. A new value is written to focalDepth, pushed to Octane and the tree,
        /// autofocus is set to 0, and the change manager is notified once.
        /// </summary>
        public static void PickFocus(Int32 x, Int32 y) {
            if (IsInPickFocusMode()) {
                Node cameraNode = RenderManager.GetCurrentRenderTargetNode().GetChildNode("camera");
                if (cameraNode != null) {
                    float newValue = OctaneWrapper.PickFocus(x, y);
                    if (newValue != 0) {
                        Node focalDepthNode = cameraNode.GetChildNode("focalDepth");
                        if (focalDepthNode != null) {
                            // An equal depth skips every node write and the change notification,
                            // so repeated clicks on the same point change nothing.
                            if (focalDepthNode.m_NodeValueFloat4.x != newValue) {
                                focalDepthNode.m_NodeValueFloat4.x = newValue;
                                focalDepthNode.SetOctaneApiNodeValue();
                                focalDepthNode.SetTreeItemText();
                                Node autoFocusNode = cameraNode.GetChildNode("autofocus");
                                if (autoFocusNode != null) {
                                    autoFocusNode.m_NodeValueInt3.x = 0;
                                    autoFocusNode.SetOctaneApiNodeValue();
                                    autoFocusNode.SetTreeItemText();
                                }
                                RenderManager.UpdateChangeManager(false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// There is no no-hit check here, unlike PickFocus: whatever Octane writes into newValue is
        /// applied, with only x, y and z copied and the node's w left as it was.
        /// </summary>
        public static void PickWhiteBalance(Int32 x, Int32 y) {
            if (IsInPickWhiteBalanceMode()) {
                Node imagerNode = RenderManager.GetCurrentRenderTargetNode().GetChildNode("imager");
                if (imagerNode != null) {
                    Float4 newValue = default(Float4);
                    OctaneWrapper.PickWhiteBalance(x, y, ref newValue);
                    Node whiteBalanceNode = imagerNode.GetChildNode("white_balance");
                    if (whiteBalanceNode != null) {
                        whiteBalanceNode.m_NodeValueFloat4.x = newValue.x;
                        whiteBalanceNode.m_NodeValueFloat4.y = newValue.y;
                        whiteBalanceNode.m_NodeValueFloat4.z = newValue.z;
                        whiteBalanceNode.SetOctaneApiNodeValue();
                        whiteBalanceNode.SetTreeItemText();
                        RenderManager.UpdateChangeManager(false);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the plugin Node whose Octane handle equals the picked pointer by scanning all
        /// materials; a zero pointer or no match leaves the UI unchanged. A match is loaded into
        /// the material tree, the edit controls are cleared and the material tab is shown.
        /// </summary>
        public static void PickMaterial(Int32 x, Int32 y) {
            if (IsInPickMaterialMode()) {
                IntPtr material = OctaneWrapper.PickMaterial(x, y);
                if (material == IntPtr.Zero) return;

                Node foundMaterial = null;
                foreach (Node mat in MaterialElementManager.m_Materials.Values) {
                    if (mat.m_OctaneApiNode.Equals(material)) {
                        foundMaterial = mat;
                        break;
                    }
                }
                if (foundMaterial != null) {
                    foundMaterial.FillTreeView(GetSetupForm().materialTreeView);
                    Node.ClearNodeEditControls(GetSetupForm().groupBoxMaterials);
                    GetSetupForm().SelectMaterialTab();
                }
            }
        }

        /////////////////
        // oCTANESTUFF
        ////////////////

        public static void EnableOpenViewportButton() {
            // Does nothing when the setup window is closed or disposed; the same guard applies to
            // DisableOpenViewportButton.
            if (IsSetupWindowOpen()) {
                GetSetupForm().SettingsOpenViewportButton.Enabled = true;
            }
        }

        public static void DisableOpenViewportButton() {
            if (IsSetupWindowOpen()) {
                GetSetupForm().SettingsOpenViewportButton.Enabled = false;
            }
        }

        ////////////////////
        // CONFIGURATION
        ////////////////////

        public static void SaveResolutionLockToConfiguration() {
            // Copies the checkbox into the configuration and writes the settings out immediately.
            GetConfiguration().m_ConfigurationData.ResolutionLocked = GetSetupForm().resolutionLockCheckBox.Checked;
            GetConfiguration().SaveSettings();
        }

        ///////////////////////
        // INITIALIZATION
        ///////////////////////

        static private bool AuthenticateOctane() {
            // Sets the flag and reports success on every call; ShowSetupForm ignores the return
            // value.
            m_OctaneAuthenticated = true;
            return (true);
        }

        public static void LoadOctane() {
            // If the start fails, only a message is shown; ShowSetupForm goes on building the
            // setup form afterwards.
            if (!m_OctaneStarted) {
                bool success = OctaneWrapper.SharedStart("PLORAUTC");
                if (success) {
                    m_OctaneStarted = true;
                } else {
                    MessageBox.Show("Error Starting Octane - Unable to initiate Octane engine");
                }
            }
        }

        /// <summary>
        /// With no live palette, this starts and authenticates the engine, builds a new SetupForm,
        /// resets the Octane project and node references, loads scene data and creates the docked
        /// palette. With an existing palette, it only re-shows a hidden one or reports that it is
        /// already open.
        /// </summary>
        public static void ShowSetupForm() {
            if (m_SetupFormPalette == null || m_SetupFormPalette.IsDisposed) {
                HostManager.StoreCurrentDocument();
                LoadOctane();
                AuthenticateOctane();
                m_SetupForm = new SetupForm();
                SetActivationStatus();
                OctaneWrapper.RegisterLogCallback();
                // The project is reset and node references are cleared before loading, so no Node
                // keeps a handle into the project that was just reset.
                OctaneWrapper.ResetProject();
                RenderManager.ClearAllOctaneApiNodeReferences();
                OctaneWrapper.ClearLastLogError();

                // With no default render target yet, scene data is loaded from the project file;
                // otherwise the existing data is not reloaded and only the proxies are.
                if (ViewManager.m_DefaultRenderTargetNode == null) {
                    RenderManager.LoadAllOctaneInfoFromProjectFile();
                } else {
                    ProxyManager.LoadAllProxies();
                }
                
                // Needs m_SetupForm to exist already, since GetSetupForm only returns the field.
                GetSetupForm().PopulateCudaDevices();
                m_SetupFormPalette = new PaletteSet("OctaneRender for AutoCAD");
                // The width is fixed at 370 and the height is at least 350. Example: a height of
                // 200 becomes 350, while 500 stays 500.
                m_SetupFormPalette.Size = new Size(370, Math.Max(350, m_SetupFormPalette.Size.Height));
                m_SetupFormPalette.DockEnabled = (DockSides.Left | DockSides.Right);
                m_SetupFormPalette.Add("OctaneRenderForAutoCAD", m_SetupForm);
                m_SetupFormPalette.KeepFocus = false;
                // Hiding the palette goes through this handler into CloseSetupWindow.
                m_SetupFormPalette.StateChanged += m_SetupFormPalette_StateChanged;
                m_SetupFormPalette.Visible = true;

                // The render target is cleared before its node fills the settings tree, so the
                // tree shows the cleared target.
                RenderManager.ClearCurrentRenderTarget();
                RenderManager.GetCurrentRenderTargetNode().FillTreeView(GetSetupForm().settingsTreeView);

                // Processes pending window messages, such as those from showing the palette,
                // before the remaining controls are populated.
                System.Windows.Forms.Application.DoEvents();
                ProxyManager.SetupProxyButton();
                HostManager.PopulateSelectionMaterialsComboBox();
                HostManager.PopulateSceneMaterialsComboBox();
            } else {
                if (m_SetupFormPalette.Visible == false) {
                    m_SetupFormPalette.Visible = true;
                    m_SetupFormPalette.RolledUp = false;
                    GetSetupForm().IsSetupFormVisible = true;
                } else {
                    MessageBox.Show("OctaneRender Setup window is already open");
                }
            }
        }

        static void m_SetupFormPalette_StateChanged(object sender, PaletteSetStateEventArgs e) {
            if (e.NewState == StateEventIndex.Hide) {
                CloseSetupWindow();
            }
        }

        public static bool IsCameraLocked() {
            return GetViewportForm().cameraLockCheckBox.Checked;
        }

        /// <summary>
        /// Disposes and forgets the setup form; afterwards IsSetupWindowOpen is false, and helpers
        /// that call GetSetupForm directly must not run.
        /// </summary>
        public static void SetupWindowDispose() {
            m_SetupForm.Dispose();
            m_SetupForm = null;
        }

        /// <summary>
        /// Refuses unless the current AutoCAD view is a 3D perspective. m_ViewportForm is assigned
        /// before StartRender, and if RenderManager.m_CancelLoad is set after it, the method
        /// returns without showing the form.
        /// </summary>
        public static void ShowViewportForm() {
            if (!IsViewportOpen()) {
                if (!HostManager.IsCurrentView3dPerspective()) {
                    System.Windows.Forms.MessageBox.Show("You must be viewing a 3d view in order to open the viewport");
                    return;
                }
                m_ViewportForm = new ViewportForm();
                RenderManager.StartRender();
                if (RenderManager.m_CancelLoad) {
                    return;
                }
                // Rechecked after StartRender, so a form disposed in the meantime is not shown.
                if (m_ViewportForm != null && !m_ViewportForm.IsDisposed) {
                    IntPtr pWndMain = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                    // Shown as an owned window of AutoCAD's main window, so it stays above that
                    // window and minimizes with it.
                    GetViewportForm().Show(new HostAppWindowHandle(pWndMain));
                    // Refills the settings tree after rendering has started, so it shows the
                    // render target's current values.
                    RenderManager.GetCurrentRenderTargetNode().FillTreeView(GetSetupForm().settingsTreeView);                    
                }
            } else {
                MessageBox.Show("Viewport is already open");
            }
        }
    }
}
