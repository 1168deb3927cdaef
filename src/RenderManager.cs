/*
 * Runs a render session. The render target node is resolved lazily and cached, and scene geometry
 * is extracted on a worker thread while the UI thread keeps pumping messages. Once the resolution
 * and camera pins are set, Octane starts rendering. A 200 ms WinForms timer then follows the
 * camera, polls render statistics and copies each new image into the viewport, and it stops
 * everything when the viewport closes or a tick throws. m_RenderTimer doubles as the running flag:
 * refresh and restart requests do nothing while it is null, and in change-lock mode a restart is
 * only recorded as pending.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    public static class RenderManager
    {
        /// <summary>
        /// Set by CancelLoad and by a failed StartRender, cleared at the start of every LoadScene
        /// and checked once the load thread has ended.
        /// </summary>
        public static bool m_CancelLoad = false;

        private static Node m_CurrentRenderTargetNode = null;
        private static CameraChangeMonitor m_CameraChangeMonitor = null;
        private static OctaneMeshLoader m_MeshLoader = null;
        private static System.Windows.Forms.Timer m_RenderTimer = null;
        /// <summary>
        /// True when a restart was asked for in change-lock mode; the statistics line then shows
        /// "(changes locked)".
        /// </summary>
        private static bool m_ChangesPending = false;
        /// <summary>
        /// A new image is fetched only when the reported change level differs from this value;
        /// StartRender resets it to 0.
        /// </summary>
        private static uint m_LastChangeLevel = 0;

        ////////////////////
        // RENDER TARGETS
        ////////////////////

        public static Node GetCurrentRenderTargetNode()
        {
            // The active 3D view's node is preferred, and its API nodes are created if it has
            // none; without one, the default scene render target is used. A non-null result is
            // cached, so a later view switch is not seen until the target is cleared or set.
            if (m_CurrentRenderTargetNode == null)
            {
                ElementIndex activeView = HostManager.GetActive3dView();
                Node viewNode = (activeView != null) ? ViewManager.GetViewNode(activeView) : null;
                if (viewNode != null)
                {
                    if (viewNode.m_OctaneApiNode == IntPtr.Zero)
                    {
                        viewNode.CreateOctaneApiNodesForAllPins();
                    }
                    m_CurrentRenderTargetNode = viewNode;
                }
                else
                {
                    m_CurrentRenderTargetNode = ViewManager.GetDefaultSceneRenderTargetNode();
                }
            }
            return m_CurrentRenderTargetNode;
        }

        public static void SetCurrentRenderTarget(Node renderTargetNode)
        {
            m_CurrentRenderTargetNode = renderTargetNode;
        }

        public static void ClearCurrentRenderTarget()
        {
            m_CurrentRenderTargetNode = null;
        }

        public static void DeleteOldRendertarget(Node oldRenderTargetNode)
        {
            // The current target and any node for which ViewManager.NodeIsAView is true are kept,
            // so only a replaced, free-standing render target tree is deleted.
            if (oldRenderTargetNode != null && oldRenderTargetNode != m_CurrentRenderTargetNode && !ViewManager.NodeIsAView(oldRenderTargetNode))
            {
                oldRenderTargetNode.DeleteThisAndAllChildNodes();
            }
        }

        public static void ClearAllOctaneApiNodeReferences()
        {
            MaterialManager.ClearAllOctaneApiNodeReferences();
            ViewManager.ClearAllOctaneApiNodeReferences();
            foreach (Node node in ProxyManager.m_Proxies.Values)
            {
                node.ClearAllOctaneApiNodeReferences();
            }
        }

        public static void LoadAllOctaneInfoFromProjectFile()
        {
            HostManager.LoadAllOctaneInfoFromSceneSaveData();
        }

        ////////////////////
        // RENDERING
        ////////////////////

        public static void StartRender()
        {
            try
            {
                // Disabled first because LoadScene pumps UI messages with DoEvents, which would
                // otherwise let the button be pressed again mid-load.
                UiManager.DisableOpenViewportButton();
                if (!LoadScene())
                {
                    // No timer exists yet, so no tick runs after this; the viewport form is
                    // disposed and the button is given back.
                    m_CancelLoad = true;
                    UiManager.GetViewportForm().Dispose();
                    UiManager.EnableOpenViewportButton();
                    return;
                }

                SetResolutionAndCameraPins();
                OctaneWrapper.SetRenderTargetNode(GetCurrentRenderTargetNode().m_OctaneApiNode);
                OctaneWrapper.StartRendering();
                m_ChangesPending = false;
                m_LastChangeLevel = 0;
                UiManager.SetPauseButtonEnabled(true);
                UiManager.SetContinueButtonEnabled(false);
                UiManager.GetViewportForm().SetupRenderPassCombobox();

                // Created last, so ticks only start once rendering is running; a WinForms timer
                // ticks on the UI thread, here about five times a second.
                m_RenderTimer = new System.Windows.Forms.Timer();
                m_RenderTimer.Interval = 200;
                m_RenderTimer.Tick += new EventHandler(RenderTimer_Tick);
                m_RenderTimer.Start();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("StartRender", ex);
            }
        }

        public static void StopRender()
        {
            // Also works when no timer exists: Octane is still stopped and the button re-enabled.
            // Dropping the camera monitor makes any later tick skip the camera check.
            if (m_RenderTimer != null)
            {
                m_RenderTimer.Stop();
                m_RenderTimer.Dispose();
                m_RenderTimer = null;
            }
            m_CameraChangeMonitor = null;
            OctaneWrapper.StopRendering();
            UiManager.EnableOpenViewportButton();
        }

        public static void CancelLoad()
        {
            m_CancelLoad = true;
            if (m_MeshLoader != null)
            {
                // LoadScene checks this flag together with m_CancelLoad after the worker ends.
                m_MeshLoader.m_AbortLoad = true;
            }
        }

        public static void MenuCommand_Refresh()
        {
            // Acts only while the viewport is open and rendering; a successful reload is followed
            // by a restart, which change-lock mode defers.
            if (UiManager.IsViewportOpen() && m_RenderTimer != null)
            {
                if (LoadScene())
                {
                    UpdateChangeManager(true);
                }
            }
        }

        // loads the drawing's geometry into the render target's mesh pin; false when nothing is to be rendered
        private static bool LoadScene()
        {
            m_CancelLoad = false;
            IntPtr renderTargetApiNode = GetCurrentRenderTargetNode().m_OctaneApiNode;
            // The mesh pin is emptied first, so the success check below only sees geometry
            // connected by this load.
            OctaneWrapper.SetPinNodeByPinName(renderTargetApiNode, "mesh", IntPtr.Zero);

            m_MeshLoader = new OctaneMeshLoader(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
            SetupForm setupForm = UiManager.GetSetupForm();
            setupForm.CancelLoadButton.Visible = true;
            // Extraction runs on a worker thread while this UI-thread loop polls every 20 ms. Each
            // pass updates the status text (e.g. "Loading scene object 3 of 10") and pumps
            // messages so the Cancel Load button can be clicked.
            Thread loadThread = new Thread(m_MeshLoader.ExtractSceneGeometry);
            loadThread.Start();
            while (loadThread.IsAlive)
            {
                setupForm.SetStatusText("Loading scene object " + m_MeshLoader.CurrentSceneObject + " of " + m_MeshLoader.NumSceneObjects);
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
            setupForm.CancelLoadButton.Visible = false;

            bool loaded = false;
            // Materials are connected only for an uncancelled load, and the load counts as done
            // only if the mesh pin now holds a node.
            if (!m_CancelLoad && !m_MeshLoader.m_AbortLoad)
            {
                m_MeshLoader.ConnectMaterials();
                loaded = OctaneWrapper.GetPinNodeByName(renderTargetApiNode, "mesh") != IntPtr.Zero;
            }
            setupForm.SetStatusText(loaded ? "Rendering" : "Scene not loaded");
            m_MeshLoader = null;
            return loaded;
        }

        public static void UpdateChangeManager(bool forceRestart)
        {
            if (m_RenderTimer == null)
            {
                return;
            }
            if (UiManager.IsInChangeLockMode())
            {
                m_ChangesPending = true;
                return;
            }
            m_ChangesPending = false;
            OctaneWrapper.RestartRendering();
        }

        public static void SetResolutionAndCameraPins()
        {
            // Skipped while the viewport is closed or the resolution is locked. Each size is the
            // viewport size minus viewportPadding, clamped to at least 1: with a padding of 20, an
            // 820 x 620 viewport gives 800 x 600, and a 15-pixel width gives 1.
            if (UiManager.IsViewportOpen() && !UiManager.IsResolutionLocked())
            {
                Node resolutionNode = GetCurrentRenderTargetNode().GetChildNode("resolution");
                if (resolutionNode != null)
                {
                    resolutionNode.m_NodeValueInt3.x = Math.Max(UiManager.GetViewportWidth() - UiManager.viewportPadding, 1);
                    resolutionNode.m_NodeValueInt3.y = Math.Max(UiManager.GetViewportHeight() - UiManager.viewportPadding, 1);
                    resolutionNode.SetOctaneApiNodeValue();
                    resolutionNode.SetTreeItemText();
                }
            }
            UpdateCameraMonitor();
        }

        public static void UpdateCameraMonitor()
        {
            // A fresh monitor replaces the previous one and sends the current camera to Octane at
            // once; ticks then ask it whether the camera has changed.
            m_CameraChangeMonitor = new CameraChangeMonitor();
            m_CameraChangeMonitor.UpdateOctaneCamera();
        }

        private static void RenderTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!UiManager.IsViewportOpen())
                {
                    StopRender();
                    return;
                }
                if (m_CameraChangeMonitor != null && m_CameraChangeMonitor.CameraHasChanged())
                {
                    m_CameraChangeMonitor.UpdateOctaneCamera();
                }

                OctaneResultStatistics statistics = new OctaneResultStatistics();
                OctaneWrapper.GetRenderStatistics(ref statistics);
                // Positive sizes are required because a zero-sized buffer or Bitmap cannot be
                // built.
                if (statistics.changeLevel != m_LastChangeLevel && statistics.sizeX > 0 && statistics.sizeY > 0)
                {
                    // One 32-bit ARGB int per pixel, so an 800 x 600 image needs 480,000 entries.
                    int[] pixels = new int[statistics.sizeX * statistics.sizeY];
                    if (OctaneWrapper.GetRenderImage(pixels, (int)statistics.sizeX, (int)statistics.sizeY))
                    {
                        // Recorded only after a successful fetch, so a failed fetch is retried on
                        // the next tick.
                        m_LastChangeLevel = statistics.changeLevel;
                        Bitmap bitmap = new Bitmap((int)statistics.sizeX, (int)statistics.sizeY, PixelFormat.Format32bppArgb);
                        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                        for (int row = 0; row < bitmap.Height; row++)
                        {
                            // Rows are copied one by one to data.Stride offsets rather than
                            // assuming the locked bits are packed; each copy moves bitmap.Width
                            // ints starting at row * bitmap.Width.
                            Marshal.Copy(pixels, row * bitmap.Width, data.Scan0 + row * data.Stride, bitmap.Width);
                        }
                        bitmap.UnlockBits(data);
                        UiManager.SetRenderBitmap(bitmap);
                        bitmap.Dispose();
                    }
                }
                UiManager.SetStatisticsLine1("Samples/px: " + statistics.samplesPerPixel + " / " + statistics.maxSamplesPerPixel + (m_ChangesPending ? "  (changes locked)" : ""));
                UiManager.SetStatisticsLine2("Time: " + statistics.renderTime.ToString("0.0") + " s   " + statistics.samplesPerSecond.ToString("0") + " samples/s");
                UiManager.SetStatisticsLine3("Size: " + statistics.sizeX + " x " + statistics.sizeY);
            }
            catch (Exception ex)
            {
                // Rendering is stopped before the error is shown, so a repeating failure does not
                // raise a dialog every 200 ms.
                StopRender();
                UiManager.DisplayException("RenderTimer_Tick", ex);
            }
        }
    }
}
