/*
 * Drives the OCTANE command and the setup palette on the UI thread. The tests check the settings
 * tree and its engine values, the scene and selection material lists, the device checkboxes, that
 * only one palette opens, and that closing the palette closes the viewport. Two tests also check
 * the node type name table and the default children of a new node. Open is the starting point that
 * RenderSettingsTests reuses.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Cysarel.OctaneRender.AutoCADPlugin.Tests
{
    public class PaletteTests
    {
        // opens the palette on a new sample drawing, as a user typing OCTANE
        public static Document Open()
        {
            Document doc = Drawings.Sample();
            UiThread.Run(() => OctanePlugin.OctaneCommand());
            return doc;
        }

        private static string[] Items(ComboBox comboBox)
        {
            // Compares items by their displayed text.
            return comboBox.Items.Cast<object>().Select(i => i.ToString()).ToArray();
        }

        [Fact]
        public void OctaneOpensThePaletteWithTheRenderTargetAndTheDrawingsMaterials()
        {
            Document doc = Open();
            UiThread.Run(() =>
            {
                SetupForm form = UiManager.GetSetupForm();
                TreeNode root = form.settingsTreeView.Nodes[0];
                // The render target's pins must appear under the root in exactly this order.
                Assert.Equal(new[] { "camera", "environment", "imager", "kernel", "resolution", "postproc", "renderPasses" },
                    root.Nodes.Cast<TreeNode>().Select(n => ((Node)n.Tag).m_PinName).ToArray());
                Node fov = ((Node)root.Tag).GetChildNode("camera").GetChildNode("fov");
                Float4 engineValue = new Float4();
                // The engine's value, the node's cached value and the tree text must all agree on
                // 50.
                OctaneWrapper.GetFloat4Param(fov.m_OctaneApiNode, 0, ref engineValue);
                Assert.Equal(50f, engineValue.x);
                Assert.Equal(50f, fov.m_NodeValueFloat4.x);
                Assert.EndsWith(" : 50", fov.m_TreeNode.Text);

                string[] scene = Items(form.sceneMaterialsComboBox);
                // The first entry is the placeholder, with a leading space.
                Assert.Equal(" Click to Select", scene[0]);
                Assert.All(new[] { "Brick", "Red Plastic", "0", "Walls", "Hidden" }, name => Assert.Contains(name, scene));
                // With nothing selected, the selection list holds only the placeholder.
                Assert.Equal(new[] { " Click to Select" }, Items(form.selectionMaterialsComboBox));
                Assert.True(OctaneWrapper.GetDeviceCount() > 0);
                Assert.Equal(OctaneWrapper.GetDeviceCount(), form.m_CudaCheckBoxes.Length);

                // AI_SELALL: the selection list follows the drawing's selection
                ObjectId[] all;
                // Collects the id of every entity in model space for the selection.
                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    BlockTable blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    all = ((BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead)).Cast<ObjectId>().ToArray();
                    tr.Commit();
                }
                doc.Editor.SetImpliedSelection(all);
                // After selecting everything, the list holds the placeholder and then the entity
                // materials in alphabetical order. "0", which the scene list shows, is not among
                // them.
                Assert.Equal(new[] { " Click to Select", "Brick", "Hidden", "Red Plastic", "Walls" }, Items(form.selectionMaterialsComboBox));
            });
        }

        [Fact]
        public void OctaneAgainDoesNotOpenASecondPalette()
        {
            Open();
            UiThread.Run(() =>
            {
                SetupForm form = UiManager.GetSetupForm();
                UiThread.Messages.Clear();
                // A second OCTANE while the palette is open must reuse the same form and report it
                // in a message.
                OctanePlugin.OctaneCommand();
                UiThread.Pump(300);
                Assert.Same(form, UiManager.GetSetupForm());
                Assert.Contains("OctaneRender Setup window is already open", UiThread.Messages);
            });
        }

        [Fact]
        public void ClosingThePaletteClosesTheViewportWithIt()
        {
            ViewportTests.OpenViewport();
            UiThread.Run(() =>
            {
                SetupForm form = UiManager.GetSetupForm();
                // Closes the palette's inner form, which is read by its field name m_Form.
                Drawings.Get<Form>(UiManager.m_SetupFormPalette, "m_Form").Close();
                UiThread.Pump(200);
                Assert.False(UiManager.IsViewportOpen());
                Assert.False(UiManager.IsSetupWindowOpen());
                Assert.True(UiManager.m_SetupFormPalette.IsDisposed);

                // Running the command again builds a new form and palette with a fresh default
                // render target.
                OctanePlugin.OctaneCommand();
                Assert.NotSame(form, UiManager.GetSetupForm());
                Assert.True(UiManager.m_SetupFormPalette.Visible);
                Assert.Equal("default rendertarget", ((Node)UiManager.GetSetupForm().settingsTreeView.Nodes[0].Tag).m_PinName);
            });
        }

        [Fact]
        public void EveryNodeTypeRowRoundTripsThroughItsTypeId()
        {
            int row = 0;
            // Walks the type table until its "end" row. Each row's name must map back to that
            // row's index, and the row count must be NT_FILE + 1.
            while (OctaneWrapper.ApiNodeTypesStr[row, 0] != "end")
            {
                Assert.Equal(row, Node.GetNodeTypeIntFromNodeTypeString(OctaneWrapper.ApiNodeTypesStr[row, 0]));
                row++;
            }
            Assert.Equal((int)OctaneNodeType.NT_FILE + 1, row);
        }

        [Fact]
        public void ANewNodesPinsHoldTheirDefaultChildren()
        {
            UiThread.Run(() =>
            {
                UiManager.LoadOctane();
                Node glossy = Node.CreateNodesFromOctaneApiNodes(OctaneWrapper.CreateNode((int)OctaneNodeType.NODETYPE_MATERIAL_GLOSSY), "glossy");
                Node diffuse = glossy.GetChildNode("diffuse");
                Assert.Equal(OctaneNodeType.NODETYPE_TEXTURE_RGBSPECTRUM, diffuse.m_OctaneApiNodeType);
                // The child wraps the same engine node that the glossy node's "diffuse" pin holds.
                Assert.Equal(diffuse.m_OctaneApiNode, OctaneWrapper.GetPinNodeByName(glossy.m_OctaneApiNode, "diffuse"));
                Assert.True(diffuse.m_NodeValueFloat4.x > 0);
                // An empty pin such as "bump" still gets a child, marked m_NullNode.
                Assert.True(glossy.GetChildNode("bump").m_NullNode);
            });
        }
    }
}
