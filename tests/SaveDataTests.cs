/*
 * These xUnit tests check what a drawing save writes into the drawing's named objects dictionary
 * and what the plug-in shows when the user switches between drawings. Each test works through the
 * palette's own controls inside UiThread.Run. Type puts values into a setting or material, Save
 * writes them, and Record/RecordText read the resulting Xrecords back. Octane or a direct
 * MdiActiveDocument switch then moves between drawings. Order matters: values are typed before
 * Save, and the later assertions expect a fresh drawing to show defaults (fov 50, no converted
 * materials) and the first drawing to show its saved values again.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Cysarel.OctaneRender.AutoCADPlugin.Tests
{
    public class SaveDataTests
    {
        // closes the palette, makes the drawing active (a click on its tab) and types OCTANE
        private static void Octane(Document doc)
        {
            // Everything runs in one UI-thread call, and the palette is closed before the switch.
            // With the palette closed, the switch itself changes nothing, as the fourth test
            // shows, so the state seen afterwards comes only from OctaneCommand.
            UiThread.Run(() =>
            {
                UiManager.CloseSetupWindow();
                AcApplication.DocumentManager.MdiActiveDocument = doc;
                OctanePlugin.OctaneCommand();
            });
        }

        // selects the node in its palette tree and types the value into its first field, as a user does
        private static void Type(TreeView tree, Node node, string value)
        {
            tree.SelectedNode = node.m_TreeNode;
            // The text box is fetched from the node by its field name, so the value goes through
            // the same edit control the palette uses for that node.
            Drawings.Get<TextBox>(node, "m_NodeEditCtrl_TextBox1").Text = value;
        }

        private static Node Setting(string pin, string child)
        {
            // Reads from whatever render target is current, which is a view's node once one is
            // bound. In the last test, fov reads 30 here while the default target still holds 50.
            return RenderManager.GetCurrentRenderTargetNode().GetChildNode(pin).GetChildNode(child);
        }

        // picks the drawing's material in the Materials tab (converting it), or finds it among the converted ones
        private static Node Material(string name, bool pick = false)
        {
            ComboBox scene = UiManager.GetSetupForm().sceneMaterialsComboBox;
            if (pick)
            {
                UiManager.GetSetupForm().SelectMaterialTab();
                // First throws when no combo item's text equals the name, so a misspelt material
                // fails the test here rather than later.
                scene.SelectedItem = scene.Items.Cast<object>().First(i => i.ToString() == name);
            }
            // FirstOrDefault gives null when the material has not been converted. Picking an
            // already converted material must return the same node, which the first test checks
            // with Assert.Same.
            return MaterialElementManager.m_Materials.Values.FirstOrDefault(m => m.m_PinName == name);
        }

        // the plug-in's records in the drawing: CysarelLinks -> CysarelLinkedObjects -> name -> Xrecord
        private static ObjectId Record(Document doc, string name)
        {
            // The transaction is never committed; it is only used for reading, and disposing it
            // aborts it, so nothing is written.
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                DBDictionary dict = (DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
                // dict is reassigned on each pass, so after both keys it is the
                // CysarelLinkedObjects dictionary. A missing level at either step yields
                // ObjectId.Null, just like a missing record name.
                foreach (string key in new[] { "CysarelLinks", "CysarelLinkedObjects" })
                {
                    if (!dict.Contains(key))
                    {
                        return ObjectId.Null;
                    }
                    dict = (DBDictionary)tr.GetObject(dict.GetAt(key), OpenMode.ForRead);
                }
                return dict.Contains(name) ? dict.GetAt(name) : ObjectId.Null;
            }
        }

        private static string RecordText(Document doc, string name)
        {
            // Call this only for records that Record finds; it takes the first TypedValue of the
            // Xrecord as a string.
            return (string)((Xrecord)Record(doc, name).GetObject(OpenMode.ForRead)).Data.AsArray()[0].Value;
        }

        [Fact]
        public void SettingsAndMaterialsSavedInADrawingComeBackWhenSwitchingBackToIt()
        {
            // Messages is cleared here and checked empty at the end, so any message box shown
            // during the test fails it.
            UiThread.Messages.Clear();
            Document a = PaletteTests.Open();
            UiThread.Run(() =>
            {
                SetupForm form = UiManager.GetSetupForm();
                Type(form.settingsTreeView, Setting("camera", "fov"), "35");
                Type(form.materialTreeView, Material("Red Plastic", true).GetChildNode("roughness"), "0.65");
                a.Database.Save();
            });

            // A brand-new drawing must show the defaults, no converted materials and no render
            // target record of its own.
            Document b = Drawings.New();
            Octane(b);
            UiThread.Run(() =>
            {
                Assert.Equal(50f, Setting("camera", "fov").m_NodeValueFloat4.x);
                Assert.Empty(MaterialElementManager.m_Materials);
                Assert.Equal(ObjectId.Null, Record(b, "OctaneRendertarget"));
            });

            Octane(a);
            UiThread.Run(() =>
            {
                Node fov = Setting("camera", "fov");
                Assert.Equal(35f, fov.m_NodeValueFloat4.x);
                // The tree label must also be refreshed to the " name : value" form ending in the
                // restored value.
                Assert.EndsWith(" : 35", fov.m_TreeNode.Text);
                Float4 engineValue = new Float4();
                // Reads the value back from the render engine's node (parameter 0), so the restore
                // must reach the engine and not just the palette node.
                OctaneWrapper.GetFloat4Param(fov.m_OctaneApiNode, 0, ref engineValue);
                Assert.Equal(35f, engineValue.x);
                // Compared to 4 decimal places because the value is stored as a float.
                Assert.Equal(0.65f, Material("Red Plastic").GetChildNode("roughness").m_NodeValueFloat4.x, 4);
                Assert.Same(Material("Red Plastic"), Material("Red Plastic", true));
                // Saving to a view must still work after the restore, without raising a message
                // box.
                ViewManager.MenuCommand_SaveToView();
                Assert.NotNull(ViewManager.GetViewNode(HostManager.GetActive3dView()));
                Assert.Empty(UiThread.Messages);
            });
        }

        [Fact]
        public void SavingAgainReplacesTheRecordsAndErasesThoseBeyondTheCurrentCount()
        {
            Document doc = PaletteTests.Open();
            UiThread.Run(() =>
            {
                Material("Red Plastic", true);
                Material("Brick", true);
                ViewManager.MenuCommand_SaveToView();
                doc.Database.Save();
                // The first save numbers materials from 0: two picked materials give
                // OctaneMaterial0 and 1, one saved view gives OctaneView0, and there is no
                // OctaneMaterial2.
                Assert.All(new[] { "OctaneRendertarget", "OctaneMaterial0", "OctaneMaterial1", "OctaneView0" }, name => Assert.NotEqual(ObjectId.Null, Record(doc, name)));
                Assert.Equal(ObjectId.Null, Record(doc, "OctaneMaterial2"));
                // The ids and texts captured here are compared after the second save: same ids but
                // changed text means the records were rewritten in place.
                ObjectId target = Record(doc, "OctaneRendertarget"), material = Record(doc, "OctaneMaterial0");
                string targetText = RecordText(doc, "OctaneRendertarget"), materialText = RecordText(doc, "OctaneMaterial0");

                // Deleting the view drops the view count to 0, so the next save must erase
                // OctaneView0.
                ViewManager.MenuCommand_DeleteFromView();
                Type(UiManager.GetSetupForm().settingsTreeView, Setting("camera", "fov"), "42");
                // Picking again selects the already converted material in the Materials tab, so
                // its node is in the material tree that Type selects in.
                Material("Red Plastic", true);
                Type(UiManager.GetSetupForm().materialTreeView, Material("Red Plastic").GetChildNode("roughness"), "0.45");
                doc.Database.Save();
                Assert.Equal(target, Record(doc, "OctaneRendertarget"));
                Assert.Equal(material, Record(doc, "OctaneMaterial0"));
                Assert.NotEqual(targetText, RecordText(doc, "OctaneRendertarget"));
                Assert.NotEqual(materialText, RecordText(doc, "OctaneMaterial0"));
                Assert.Equal(ObjectId.Null, Record(doc, "OctaneView0"));
            });
        }

        [Fact]
        public void AMaterialOrViewWithoutAnIdLeavesNoGapInTheRecordNumbers()
        {
            Document doc = PaletteTests.Open();
            UiThread.Run(() =>
            {
                // A node whose element index is ObjectId.Null stands in for an element with no id.
                // It is registered as both a material and a view, and the save must skip it
                // without using up record number 0.
                Node unbound = new Node(OctaneNodeType.NODETYPE_UNKNOWN, "unbound", null) { m_ElementIndex = new ElementIndex(ObjectId.Null) };
                MaterialElementManager.m_Materials[ObjectId.Null] = unbound;
                ViewElementManager.m_Views[doc.Database.ViewTableId] = unbound; // not under Null: Save to View would take that for its own
                Material("Red Plastic", true);
                ViewManager.MenuCommand_SaveToView();
                doc.Database.Save();
                Assert.Contains("Red Plastic", RecordText(doc, "OctaneMaterial0"));
                Assert.NotEqual(ObjectId.Null, Record(doc, "OctaneView0"));
            });
        }

        [Fact]
        public void SwitchingDrawingsMovesTheOpenPaletteAndEachSaveWritesOnlyItsOwnDrawingsData()
        {
            Document b = Drawings.New();
            // Drawing B gets its own geometry on layer FloorB with the material Green Glass before
            // the palette is opened on A.
            Drawings.Add(b, Drawings.Square(0, 0, 1), Drawings.Layer(b, "FloorB"), Drawings.Material(b, "Green Glass", new EntityColor(0, 160, 60)));
            Document a = PaletteTests.Open();
            UiThread.Run(() =>
            {
                Type(UiManager.GetSetupForm().settingsTreeView, Setting("camera", "fov"), "35");
                Material("Red Plastic", true);
                a.Database.Save();

                // a click on B's tab: the palette shows B's defaults, and B's viewport adds B's materials
                AcApplication.DocumentManager.MdiActiveDocument = b;
                Assert.True(UiManager.IsSetupWindowOpen());
                Assert.Equal(50f, Setting("camera", "fov").m_NodeValueFloat4.x);
                Assert.Empty(MaterialElementManager.m_Materials);
                UiManager.ShowViewportForm();
                // Pumping lets the viewport's load and render timers run before it is checked.
                UiThread.Pump(700);
                Assert.True(UiManager.IsViewportOpen());
                // Opening the viewport on B converts B's own material.
                Assert.NotNull(Material("Green Glass"));

                AcApplication.DocumentManager.MdiActiveDocument = a;
                Assert.False(UiManager.IsViewportOpen());
                Assert.Equal(35f, Setting("camera", "fov").m_NodeValueFloat4.x);
                a.Database.Save();
                Assert.Contains("Red Plastic", RecordText(a, "OctaneMaterial0"));
                // Only Red Plastic is written to A. Green Glass, converted while B was active,
                // does not appear as a second record.
                Assert.Equal(ObjectId.Null, Record(a, "OctaneMaterial1"));

                // with the palette closed a switch changes nothing, and saving the other drawing writes no data
                UiManager.CloseSetupWindow();
                AcApplication.DocumentManager.MdiActiveDocument = b;
                Assert.False(UiManager.IsSetupWindowOpen());
                b.Database.Save();
                // B was never given palette data while the palette was open on it here, so its
                // save writes no render target record.
                Assert.Equal(ObjectId.Null, Record(b, "OctaneRendertarget"));
            });
        }

        [Fact]
        public void ASavedViewRenderTargetComesBackBoundToItsView()
        {
            UiThread.Messages.Clear();
            Document a = PaletteTests.Open();
            UiThread.Run(() =>
            {
                // After Save to View, the current render target is the view's node, so the fov of
                // 30 goes to the view rather than to the default target, as the final assertions
                // show.
                ViewManager.MenuCommand_SaveToView();
                Type(UiManager.GetSetupForm().settingsTreeView, Setting("camera", "fov"), "30");
                a.Database.Save();
            });
            // Switching to a new drawing and back forces A's data to be reloaded from what the
            // save wrote.
            Octane(Drawings.New());
            Octane(a);
            UiThread.Run(() =>
            {
                Node view = ViewManager.GetViewNode(HostManager.GetActive3dView());
                Assert.NotNull(view);
                Assert.Same(view, RenderManager.GetCurrentRenderTargetNode());
                // The settings tree's root must be tagged with the same view node, so edits in the
                // palette reach the view.
                Assert.Same(view, UiManager.GetSetupForm().settingsTreeView.Nodes[0].Tag);
                Assert.Equal(30f, Setting("camera", "fov").m_NodeValueFloat4.x);
                Assert.Equal(50f, ViewManager.m_DefaultRenderTargetNode.GetChildNode("camera").GetChildNode("fov").m_NodeValueFloat4.x);
                Assert.Empty(UiThread.Messages);
            });
        }
    }
}
