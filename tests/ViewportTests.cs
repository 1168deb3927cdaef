/*
 * These tests open the palette and then the viewport on a sample drawing with a red box at the
 * view's target. Each one inspects the rendered bitmap, the engine's node graph or the camera and
 * resolution nodes after pumping UI messages so that renders and timers run. OpenViewport, Image,
 * Centre and Camera are the shared steps; most tests close the viewport at the end of their
 * UiThread.Run. Colour checks use ratios through IsRed rather than exact values, so shading and
 * noise do not matter.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Cysarel.OctaneRender.AutoCADPlugin.Tests
{
    public class ViewportTests
    {
        // the palette, then Open Viewport, on the sample drawing (a red box at the view's target)
        public static Document OpenViewport()
        {
            Document doc = PaletteTests.Open();
            UiThread.Run(() =>
            {
                UiManager.ShowViewportForm();
                // The pause gives the viewport time to load and render before the caller looks at
                // the image.
                UiThread.Pump(700);
            });
            return doc;
        }

        public static Bitmap Image()
        {
            // Reads UiManager's static full-size render bitmap by field name; it holds the full
            // render, not the zoomed image in the picture box.
            return Drawings.Get<Bitmap>(typeof(UiManager), "m_FullSizeRenderBitmap");
        }

        private static Color Centre()
        {
            Bitmap image = Image();
            // Integer halves give the middle pixel, for example (400, 300) in an 800 x 600 image,
            // where the red box sits.
            return image.GetPixel(image.Width / 2, image.Height / 2);
        }

        private static Node Camera(string pin)
        {
            return RenderManager.GetCurrentRenderTargetNode().GetChildNode("camera").GetChildNode(pin);
        }

        private static void SetView(Document doc, Vector3d direction)
        {
            ViewTableRecord view = doc.Editor.GetCurrentView();
            view.ViewDirection = direction;
            doc.Editor.SetCurrentView(view);
        }

        private static bool IsRed(Color c)
        {
            // Red must exceed both green and blue by a factor of two: (200, 60, 50) counts as red,
            // while (200, 120, 50) does not.
            return c.R > 2 * c.G && c.R > 2 * c.B;
        }

        [Fact]
        public void OpenViewportRendersTheDrawing()
        {
            OpenViewport();
            UiThread.Run(() =>
            {
                Assert.True(UiManager.IsViewportOpen());
                Assert.False(UiManager.GetSetupForm().SettingsOpenViewportButton.Enabled);
                // The render target's "mesh" pin must hold a geometry group, whose first pin node
                // is the converted mesh with one pin per material.
                IntPtr group = OctaneWrapper.GetPinNodeByName(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode, "mesh");
                Assert.Equal((int)OctaneNodeType.NODETYPE_GEOMETRY_GROUP, OctaneWrapper.GetNodeType(group));
                IntPtr mesh = OctaneWrapper.GetPinNode(group, 0);
                string[] pins = Enumerable.Range(0, OctaneWrapper.GetPinCount(mesh)).Select(i => OctaneWrapper.GetPinName(mesh, i)).ToArray();
                // Both lists are sorted, so the pin order does not matter, only the set of names.
                Assert.Equal(new[] { "Unknown", "Red Plastic", "Walls", "Brick", "0" }.OrderBy(p => p), pins.OrderBy(p => p));
                Assert.All(Enumerable.Range(0, pins.Length), i => Assert.NotEqual(IntPtr.Zero, OctaneWrapper.GetPinNode(mesh, i)));

                Bitmap image = Image();
                Node resolution = RenderManager.GetCurrentRenderTargetNode().GetChildNode("resolution");
                Assert.Equal(new Size(resolution.m_NodeValueInt3.x, resolution.m_NodeValueInt3.y), image.Size);
                Assert.True(IsRed(Centre()), Centre().ToString());
                // The pixel near the top-left corner is the sky: strongly blue, with little red.
                Color sky = image.GetPixel(2, 2);
                Assert.True(sky.B > 240 && sky.R < 80, sky.ToString());
                Assert.StartsWith("Size: " + image.Width + " x " + image.Height, UiManager.GetViewportForm().RenderStatisticsLabel3.Text);

                UiManager.CloseViewport();
                // The Open Viewport button stays disabled while the viewport is open and is
                // enabled again when it closes.
                Assert.True(UiManager.GetSetupForm().SettingsOpenViewportButton.Enabled);
            });
        }

        [Fact]
        public void TheChangeLockDefersChangesUntilReleased()
        {
            OpenViewport();
            UiThread.Run(() =>
            {
                CheckBox changeLock = Drawings.Get<CheckBox>(UiManager.GetViewportForm(), "m_ChangeLockCheckBox");
                changeLock.Checked = true;
                Node diffuse = MaterialElementManager.m_Materials.Values.First(m => m.m_PinName == "Red Plastic").GetChildNode("diffuse");
                diffuse.m_NodeValueFloat4 = new Float4(0, 1, 0, 0);
                // The green value is written to the engine node and the change manager is updated,
                // but with the lock on, the centre must stay red after the pause.
                diffuse.SetOctaneApiNodeValue();
                RenderManager.UpdateChangeManager(false);
                UiThread.Pump(500);
                Assert.True(IsRed(Centre()));

                changeLock.Checked = false;
                UiThread.Pump(500);
                // Releasing the lock lets the held-back change render: green must now exceed red
                // by a factor of two.
                Assert.True(Centre().G > 2 * Centre().R, Centre().ToString());
                UiManager.CloseViewport();
            });
        }

        [Fact]
        public void TheCameraFollowsTheViewUnlessLocked()
        {
            Document doc = OpenViewport();
            UiThread.Run(() =>
            {
                Float4 pos = Camera("pos").m_NodeValueFloat4;
                UiManager.GetViewportForm().cameraLockCheckBox.Checked = true;
                SetView(doc, new Vector3d(-14, -14, 14));
                UiThread.Pump(500);
                Assert.Equal(pos, Camera("pos").m_NodeValueFloat4);
                // With the lock on, the view change leaves the camera position as it was, and the
                // render target records the lock.
                Assert.True(RenderManager.GetCurrentRenderTargetNode().m_IsCameraLocked);

                UiManager.GetViewportForm().cameraLockCheckBox.Checked = false;
                SetView(doc, new Vector3d(-10, -10, 12));
                UiThread.Pump(500);
                // AutoCAD (x, y, z) is Octane (x, z, -y); the target is (0, 0, 1)
                Assert.Equal(new Float4(-10, 13, 10, 0), Camera("pos").m_NodeValueFloat4);
                Assert.Equal(new Float4(0, 1, 0, 0), Camera("target").m_NodeValueFloat4);

                // in a layout (paper space) the active viewport is a Viewport entity
                ViewTableRecord view = doc.Editor.GetCurrentView();
                view.IsPaperspaceView = true;
                view.ViewDirection = new Vector3d(-10, 10, 12);
                doc.Editor.SetCurrentView(view);
                UiThread.Pump(500);
                // The same mapping applies here: (0, 0, 1) + (-10, 10, 12) = (-10, 10, 13) maps to
                // (-10, 13, -10).
                Assert.Equal(new Float4(-10, 13, -10, 0), Camera("pos").m_NodeValueFloat4);
                UiManager.CloseViewport();
            });
        }

        [Fact]
        public void ThePickersReadWhatIsUnderThePixel()
        {
            OpenViewport();
            UiThread.Run(() =>
            {
                ViewportForm viewport = UiManager.GetViewportForm();
                Bitmap image = Image();
                int x = image.Width / 2, y = image.Height / 2;

                viewport.pickMaterialCheckBox.Checked = true;
                UiManager.PickMaterial(x, y);
                // The material picker selects the material under the pixel as the first node of
                // the material tree.
                Assert.Equal("Red Plastic", ((Node)UiManager.GetSetupForm().materialTreeView.Nodes[0].Tag).m_PinName);

                viewport.AutofocusCheckBox.Checked = true;
                UiManager.PickFocus(x, y);
                float depth = Camera("focalDepth").m_NodeValueFloat4.x;
                Assert.InRange(depth, 20f, 24.3f); // the box's near faces, the camera being 24.2 from its centre
                // Picking a focus point also turns autofocus off (0).
                Assert.Equal(0, Camera("autofocus").m_NodeValueInt3.x);

                viewport.pickWhiteBalanceCheckBox.Checked = true;
                // The pixel is read from the bitmap captured before the pick. The white balance
                // must equal its colour scaled to 0..1; a red of 204, for example, gives 0.8 to 2
                // decimals.
                Color pixel = image.GetPixel(x, y);
                UiManager.PickWhiteBalance(x, y);
                Float4 whiteBalance = RenderManager.GetCurrentRenderTargetNode().GetChildNode("imager").GetChildNode("white_balance").m_NodeValueFloat4;
                Assert.Equal(pixel.R / 255f, whiteBalance.x, 2);
                Assert.Equal(pixel.G / 255f, whiteBalance.y, 2);
                UiManager.CloseViewport();
            });
        }

        [Fact]
        public void ZoomScalesTheShownImage()
        {
            OpenViewport();
            UiThread.Run(() =>
            {
                Bitmap image = Image();
                System.Drawing.Image before = UiManager.GetViewportForm().pictureBox1.Image;
                // The assertions below imply a half-size image at the top left: shown (2, 2)
                // equals full (4, 4), the box's red appears at the quarter point, and the
                // three-quarter point is bare background.
                UiManager.GetViewportForm().zoomComboBox.SelectedIndex = 2;
                Bitmap shown = (Bitmap)UiManager.GetViewportForm().pictureBox1.Image;
                Assert.Throws<ArgumentException>(() => before.Width); // the image shown before is released
                Assert.True(IsRed(shown.GetPixel(image.Width / 4, image.Height / 4)));
                Assert.Equal(image.GetPixel(4, 4), shown.GetPixel(2, 2));
                // Compared through ToArgb, because Color equality also compares how the colour was
                // named, not just its value.
                Assert.Equal(UiManager.GetSetupForm().BackColor.ToArgb(), shown.GetPixel(image.Width * 3 / 4, image.Height * 3 / 4).ToArgb());
                UiManager.CloseViewport();
            });
        }

        [Fact]
        public void TheResolutionFollowsTheViewportUnlessLocked()
        {
            OpenViewport();
            UiThread.Run(() =>
            {
                ViewportForm viewport = UiManager.GetViewportForm();
                Node resolution = RenderManager.GetCurrentRenderTargetNode().GetChildNode("resolution");
                viewport.Width += 100;
                UiThread.Pump(800);
                // After widening, the resolution follows the panel's width minus the padding, and
                // the rendered bitmap takes that width.
                Assert.Equal(viewport.panel1.Width - UiManager.viewportPadding, resolution.m_NodeValueInt3.x);
                Assert.Equal(resolution.m_NodeValueInt3.x, Image().Width);

                UiManager.GetSetupForm().resolutionLockCheckBox.Checked = true;
                int locked = resolution.m_NodeValueInt3.x;
                viewport.Width -= 200;
                UiThread.Pump(800);
                // The lock is released before the assertion, so it is off again even if the
                // assertion fails.
                UiManager.GetSetupForm().resolutionLockCheckBox.Checked = false;
                Assert.Equal(locked, resolution.m_NodeValueInt3.x);
                UiManager.CloseViewport();
            });
        }

        [Fact]
        public void PaperSpaceAndEmptyDrawingsDoNotOpen()
        {
            Document doc = PaletteTests.Open();
            UiThread.Run(() =>
            {
                ViewTableRecord view = doc.Editor.GetCurrentView();
                view.IsPaperspaceView = true;
                doc.Editor.SetCurrentView(view);
                // Clearing first means the Contains check sees only this attempt's message.
                UiThread.Messages.Clear();
                UiManager.ShowViewportForm();
                Assert.False(UiManager.IsViewportOpen(), "paper space");
                Assert.Contains("You must be viewing a 3d view in order to open the viewport", UiThread.Messages);
            });

            Drawings.New();
            UiThread.Run(() =>
            {
                // The command runs for the new, empty drawing before the viewport is requested.
                OctanePlugin.OctaneCommand();
                UiManager.ShowViewportForm();
                Assert.False(UiManager.IsViewportOpen());
                Assert.Contains("No scene geometry was visible to render", UiThread.Messages);
                Assert.True(UiManager.GetSetupForm().SettingsOpenViewportButton.Enabled);
            });
        }

        [Fact]
        public void CancelStopsTheLoad()
        {
            Document doc = Drawings.New();
            for (int i = 0; i < 2000; i++)
            {
                Solid3d box = new Solid3d();
                box.CreateBox(1, 1, 1);
                // 2000 unit boxes laid out in 20 columns, 2 apart: box 45, for example, sits at
                // (10, 4, 0).
                box.TransformBy(Matrix3d.Displacement(new Vector3d(i % 20 * 2, i / 20 * 2, 0)));
                Drawings.Add(doc, box);
            }
            UiThread.Run(() =>
            {
                OctanePlugin.OctaneCommand();
                Button cancel = UiManager.GetSetupForm().CancelLoadButton;
                System.Windows.Forms.Timer click = new System.Windows.Forms.Timer { Interval = 30 };
                // The click fires once the cancel button is visible and then stops the timer.
                // Since this timer ticks on the UI thread, it can only fire while ShowViewportForm
                // is running if the load pumps messages.
                click.Tick += (s, e) => { if (cancel.Visible) { cancel.PerformClick(); click.Stop(); } };
                click.Start();
                UiManager.ShowViewportForm();
                // Stops the timer in case the button never became visible.
                click.Stop();
                Assert.True(RenderManager.m_CancelLoad);
                Assert.False(UiManager.IsViewportOpen());
                // A cancelled load leaves no geometry connected to the render target's mesh pin.
                Assert.Equal(IntPtr.Zero, OctaneWrapper.GetPinNodeByName(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode, "mesh"));
            });
        }
    }
}
