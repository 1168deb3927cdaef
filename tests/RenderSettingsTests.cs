/*
 * Tests the palette's render settings: typing values into a node's edit box, swapping node types,
 * export and import, loading defaults, saving a render target to a view and deleting it,
 * resolution presets, device flags, tree texts, XML round trips and file name cleansing. Setting
 * walks pin names down from the current render target. Select also selects that node in the tree,
 * because Type reads the edit box from the node and so needs Select first. EngineFloat reads the
 * value back from the engine, so the tests can tell whether an edit reached it. Most tests first
 * open the palette with PaletteTests.Open and run inside UiThread.Run.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Cysarel.OctaneRender.AutoCADPlugin.Tests
{
    public class RenderSettingsTests
    {
        private static Node Setting(params string[] pins)
        {
            Node node = RenderManager.GetCurrentRenderTargetNode();
            // With no pins, the render target node itself is returned.
            foreach (string pin in pins) node = node.GetChildNode(pin);
            return node;
        }

        // selects the node in the settings tree, which shows its edit controls
        private static Node Select(params string[] pins)
        {
            Node node = Setting(pins);
            UiManager.GetSetupForm().settingsTreeView.SelectedNode = node.m_TreeNode;
            return node;
        }

        private static void Type(Node node, string text)
        {
            // Only the Text is set, and the tests rely on that change alone to apply the value.
            Drawings.Get<TextBox>(node, "m_NodeEditCtrl_TextBox1").Text = text;
        }

        private static float EngineFloat(Node node)
        {
            Float4 value = new Float4();
            // Reads pin parameter 0 and keeps only the x component.
            OctaneWrapper.GetFloat4Param(node.m_OctaneApiNode, 0, ref value);
            return value.x;
        }

        private static void Menu(string command)
        {
            // First throws when no context menu item has this text.
            UiManager.GetSetupForm().settingsTreeView.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == command).PerformClick();
        }

        [Fact]
        public void AValueTypedIntoANodeReachesTheEngine()
        {
            PaletteTests.Open();
            UiThread.Run(() =>
            {
                Node fov = Select("camera", "fov");
                Type(fov, "60");
                Assert.Equal(60f, EngineFloat(fov));
                Assert.EndsWith(" : 60", fov.m_TreeNode.Text);
            });
        }

        [Fact]
        public void OutOfRangeOrNonNumericValuesAreNotApplied()
        {
            PaletteTests.Open();
            UiThread.Run(() =>
            {
                Node fov = Select("camera", "fov");
                // Only "70" is accepted. The too-large, negative and non-numeric texts after it
                // must leave both the cached value and the engine value at 70.
                Type(fov, "70");
                Type(fov, "100000");
                Type(fov, "-5");
                Type(fov, "wide");
                Assert.Equal(70f, fov.m_NodeValueFloat4.x);
                Assert.Equal(70f, EngineFloat(fov));
            });
        }

        [Fact]
        public void ChoosingANodeTypeSwapsTheNodeInTreeAndEngine()
        {
            PaletteTests.Open();
            UiThread.Run(() =>
            {
                Node kernel = Select("kernel");
                // Column 2 of the type row is the name used in the combo box and in the tree text.
                string pathTracing = OctaneWrapper.ApiNodeTypesStr[(int)OctaneNodeType.NODETYPE_PATHTRACINGKERNEL, 2];
                kernel.m_NodeEditCtrl_NodeTypeComboBox.SelectedItem = pathTracing;

                // Looked up again after the change rather than reusing kernel. The tree must then
                // hold exactly one "kernel" child, tagged with this node.
                Node swapped = Setting("kernel");
                Assert.Equal(OctaneNodeType.NODETYPE_PATHTRACINGKERNEL, swapped.m_OctaneApiNodeType);
                Assert.Equal((int)OctaneNodeType.NODETYPE_PATHTRACINGKERNEL, OctaneWrapper.GetNodeType(OctaneWrapper.GetPinNodeByName(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode, "kernel")));
                TreeNode[] kernels = UiManager.GetSetupForm().settingsTreeView.Nodes[0].Nodes.Cast<TreeNode>().Where(n => ((Node)n.Tag).m_PinName == "kernel").ToArray();
                Assert.Single(kernels);
                Assert.Same(swapped, kernels[0].Tag);
                Assert.Contains("[" + pathTracing + "]", kernels[0].Text);
            });
        }

        [Fact]
        public void ExportThenImportBringsBackTheSettings()
        {
            PaletteTests.Open();
            string file = Path.Combine(Path.GetTempPath(), "octane-export-" + Guid.NewGuid() + ".xml");
            UiThread.Run(() =>
            {
                Type(Select("camera", "fov"), "75");
                // FileName is set before each menu command that uses a file.
                UiThread.FileName = file;
                Menu("Export...");
                Type(Select("camera", "fov"), "20");
                UiThread.FileName = file;
                Menu("Import...");

                Node fov = Setting("camera", "fov");
                // Import brings back the exported 75, and the tree root is tagged with the render
                // target that is now current.
                Assert.Equal(75f, fov.m_NodeValueFloat4.x);
                Assert.Equal(75f, EngineFloat(fov));
                Assert.Same(RenderManager.GetCurrentRenderTargetNode(), UiManager.GetSetupForm().settingsTreeView.Nodes[0].Tag);
            });
        }

        [Fact]
        public void AMissingDefaultOrABrokenImportKeepsTheCurrentSettings()
        {
            PaletteTests.Open();
            string broken = Path.Combine(Path.GetTempPath(), "octane-broken-" + Guid.NewGuid() + ".xml");
            // Not valid XML, so the import fails.
            File.WriteAllText(broken, "<not a render target");
            UiThread.Run(() =>
            {
                // Deletes the saved default so that "Load from Default" has nothing to load.
                File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OctaneRender for AutoCAD \\Defaults\\rendertarget.xml");
                Type(Select("camera", "fov"), "42");
                Node current = RenderManager.GetCurrentRenderTargetNode();
                UiThread.Messages.Clear();

                Menu("Load from Default");
                UiThread.FileName = broken;
                Menu("Import...");
                // One message for each failed action. The current node, the default scene node and
                // the fov value of 42 must all stay unchanged.
                Assert.Equal(2, UiThread.Messages.Count);
                Assert.Same(current, RenderManager.GetCurrentRenderTargetNode());
                Assert.Same(current, ViewManager.GetDefaultSceneRenderTargetNode());
                Assert.Equal(42f, EngineFloat(Setting("camera", "fov")));
            });
        }

        [Fact]
        public void SaveToViewBindsARenderTargetToTheViewAndDeleteFromViewRemovesIt()
        {
            PaletteTests.Open();
            UiThread.Run(() =>
            {
                Type(Select("camera", "fov"), "65");
                // The view's node becomes the current render target and carries the 65 that was
                // typed before saving.
                Menu("Save to View");
                Node viewNode = ViewManager.GetViewNode(HostManager.GetActive3dView());
                Assert.NotNull(viewNode);
                Assert.Same(viewNode, RenderManager.GetCurrentRenderTargetNode());
                Assert.Equal(65f, EngineFloat(viewNode.GetChildNode("camera").GetChildNode("fov")));

                Menu("Delete from View");
                Assert.Null(ViewManager.GetViewNode(HostManager.GetActive3dView()));
                // After deletion the view has no node, and the current target falls back to the
                // scene default.
                Assert.Same(ViewManager.GetDefaultSceneRenderTargetNode(), RenderManager.GetCurrentRenderTargetNode());
            });
        }

        [Fact]
        public void AResolutionPresetSetsTheResolutionPin()
        {
            PaletteTests.Open();
            UiThread.Run(() =>
            {
                CheckBox resolutionLock = UiManager.GetSetupForm().resolutionLockCheckBox;
                // Ticking the lock updates the shared configuration, and the test unticks it again
                // at the end.
                resolutionLock.Checked = true;
                Assert.True(UiManager.Configuration.ResolutionLocked);
                Node resolution = Select("resolution");
                Drawings.Get<ComboBox>(resolution, "m_NodeEditCtrl_ResolutionsComboBox").SelectedItem = "1280 x 720 (HD)";
                Int3 engineValue = new Int3();
                OctaneWrapper.GetInt3Param(resolution.m_OctaneApiNode, 0, ref engineValue);
                // Only x and y are compared. The third component is zeroed on both sides.
                Assert.Equal(new Int3(1280, 720, 0), new Int3(engineValue.x, engineValue.y, 0));
                Assert.EndsWith(" : 1280 x 720", resolution.m_TreeNode.Text);
                resolutionLock.Checked = false;
            });
        }

        [Fact]
        public void ApplySendsTheDeviceFlags()
        {
            PaletteTests.Open();
            UiThread.Run(() =>
            {
                SetupForm form = UiManager.GetSetupForm();
                // Each flag is set to the opposite of the engine's current value, so Apply has to
                // change it.
                form.m_CudaCheckBoxes[0].Checked = !OctaneWrapper.GetDeviceRenderActivity(0);
                form.m_CudaPriorityCheckBoxes[0].Checked = !OctaneWrapper.GetDeviceUsesRenderPriority(0);
                bool activity = form.m_CudaCheckBoxes[0].Checked, priority = form.m_CudaPriorityCheckBoxes[0].Checked;
                UiThread.Controls(form).OfType<TabControl>().First().SelectedIndex = 2;
                UiThread.Controls(form).OfType<Button>().First(b => b.Text == "Apply").PerformClick();
                Assert.Equal(activity, OctaneWrapper.GetDeviceRenderActivity(0));
                Assert.Equal(priority, OctaneWrapper.GetDeviceUsesRenderPriority(0));
            });
        }

        [Fact]
        public void TreeTextsShowEachKindOfValue()
        {
            PaletteTests.Open();
            UiThread.Run(() =>
            {
                // Each value kind has its own text: a boolean as Disabled, enums through the
                // GiModes and ResponseCodes tables, a resolution as "x by y", a vector as three
                // comma-separated numbers, a colour as three slash-separated integers and the node
                // type in brackets.
                Assert.EndsWith(" : Disabled", Setting("camera", "orthographic").m_TreeNode.Text);
                Assert.EndsWith(" : " + Node.GiModes[Setting("kernel", "GI_mode").m_NodeValueInt3.x], Setting("kernel", "GI_mode").m_TreeNode.Text);
                Assert.EndsWith(" : " + OctaneWrapper.ResponseCodes[Setting("imager", "response").m_NodeValueInt3.x], Setting("imager", "response").m_TreeNode.Text);
                Node resolution = Setting("resolution");
                Assert.EndsWith(" : " + resolution.m_NodeValueInt3.x + " x " + resolution.m_NodeValueInt3.y, resolution.m_TreeNode.Text);
                Assert.Matches(" : [-0-9.]+, [-0-9.]+, [-0-9.]+$", Setting("camera", "pos").m_TreeNode.Text);
                Assert.Matches(" : [0-9]+/[0-9]+/[0-9]+$", Setting("environment", "sky_color").m_TreeNode.Text);
                Assert.Contains("[" + OctaneWrapper.ApiNodeTypesStr[(int)OctaneNodeType.NODETYPE_THINLENSCAMERA, 2] + "]", Setting("camera").m_TreeNode.Text);
            });
        }

        [Fact]
        public void NodeTreesRoundTripThroughXml()
        {
            UiThread.Run(() =>
            {
                UiManager.LoadOctane();
                IntPtr glossy = OctaneWrapper.CreateNode((int)OctaneNodeType.NODETYPE_MATERIAL_GLOSSY);
                // The glossy material gets an image texture on its diffuse pin, with a file name
                // and a package, so that the round trip also covers strings.
                IntPtr image = OctaneWrapper.CreateInternalNode(glossy, "diffuse", (int)OctaneNodeType.NODETYPE_TEXTURE_IMAGE);
                OctaneWrapper.SetStringAttribute(image, "filename", "tiles.png");
                OctaneWrapper.SetStringAttribute(image, "package", Node.PKG_STRING + "library.orbx");
                Node material = Node.CreateNodesFromOctaneApiNodes(glossy, "Tiles");
                material.GetChildNode("roughness").m_NodeValueFloat4.x = 0.25f;
                // The new roughness is pushed to the engine before saving.
                material.GetChildNode("roughness").SetOctaneApiNodeValue();

                Node loaded = Node.LoadNodeTreeFromXmlString(material.SaveNodeTreeToXmlString());

                Assert.Equal("Tiles", loaded.m_PinName);
                Assert.Equal(OctaneNodeType.NODETYPE_MATERIAL_GLOSSY, loaded.m_OctaneApiNodeType);
                Assert.Equal(0.25f, loaded.GetChildNode("roughness").m_NodeValueFloat4.x);
                Node loadedImage = loaded.GetChildNode("diffuse");
                Assert.Equal(OctaneNodeType.NODETYPE_TEXTURE_IMAGE, loadedImage.m_OctaneApiNodeType);
                Assert.Equal("tiles.png", loadedImage.m_NodeValueString);
                Assert.Equal(Node.PKG_STRING + "library.orbx", loadedImage.m_Package);
            });
        }

        [Fact]
        public void CleanseFileNameReplacesWhatAFileNameCannotHold()
        {
            // Comma, colon, backslash, slash, question mark and asterisk each become "_", while
            // spaces and hyphens stay. For example ", " becomes "_ " and "?*" becomes "__".
            Assert.Equal("Red Plastic_ 2020-b__x_y__", Node.CleanseFileName("Red Plastic, 2020-b:\\x/y?*"));
        }
    }
}
