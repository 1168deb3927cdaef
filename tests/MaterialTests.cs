/*
 * xUnit tests of the material palette. Each test opens the sample drawing through Drawings, opens
 * the palette with OctaneCommand, and drives the setup form's combo boxes and MaterialManager's
 * menu commands inside UiThread.Run. The results are checked on the Node tree, on the engine's
 * values read back through OctaneWrapper, and in UiThread.Messages. MaterialManager.m_Materials,
 * UiThread.Messages, UiThread.FileName and the configuration are static and shared between tests,
 * so tests clear or reset them before counting on them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using EntityColor = Autodesk.AutoCAD.Colors.EntityColor;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Cysarel.OctaneRender.AutoCADPlugin.Tests
{
    public class MaterialTests
    {
        // the sample drawing plus a material of the name given (if any), the palette open on it
        private static void Open(string material = null, double translucence = 0)
        {
            Document doc = Drawings.Sample();
            if (material != null)
            {
                // Only an added material takes the translucence; Red Plastic, Brick and Walls are
                // not added here, so the tests rely on AutoCADHost.SampleDrawing.Build for them.
                Drawings.Material(doc, material, new EntityColor(40, 90, 160), null, translucence);
            }
            UiThread.Run(() => OctanePlugin.OctaneCommand());
        }

        // chooses the entry in the palette's scene-materials list, as a user; returns the material tree's top node
        private static Node Choose(string name)
        {
            SetupForm form = UiManager.GetSetupForm();
            // First throws if no entry's text equals the name. The tree is read right after the
            // selection, so the form must rebuild it synchronously when SelectedItem changes.
            form.sceneMaterialsComboBox.SelectedItem = form.sceneMaterialsComboBox.Items.Cast<object>().First(i => i.ToString() == name);
            return (Node)form.materialTreeView.Nodes[0].Tag;
        }

        private static void Set(Node node, float x, float y = 0, float z = 0)
        {
            // The fourth component is always 0; SetOctaneApiNodeValue sends the new value to the
            // engine node, which Engine reads back from parameter 0.
            node.m_NodeValueFloat4 = new Float4(x, y, z, 0);
            node.SetOctaneApiNodeValue();
        }

        private static float Engine(Node node)
        {
            Float4 value = new Float4();
            // Only the x component is returned, which is all the single-value roughness checks
            // need.
            OctaneWrapper.GetFloat4Param(node.m_OctaneApiNode, 0, ref value);
            return value.x;
        }

        private static Float4 Linear(int r, int g, int b)
        {
            // Channels are scaled from 0..255 to 0..1 before the linear conversion, e.g. 200
            // becomes 200/255 ≈ 0.784, so expected values go through the same conversion as the
            // plug-in's.
            return Node.ConvertRgbToLinear(new Float4(r / 255f, g / 255f, b / 255f, 0));
        }

        [Fact]
        public void DrawingMaterialsAndLayersConvertToOctaneMaterials()
        {
            // Glass is created at translucence 0.9, and the checks below expect it to become a
            // specular material with fake shadows on, while the opaque materials stay glossy.
            Open("Glass", 0.9);
            UiThread.Run(() =>
            {
                Node red = Choose("Red Plastic");
                Assert.Equal(OctaneNodeType.NODETYPE_MATERIAL_GLOSSY, red.m_OctaneApiNodeType);
                Assert.Equal(OctaneNodeType.NODETYPE_TEXTURE_RGBSPECTRUM, red.GetChildNode("diffuse").m_OctaneApiNodeType);
                Assert.Equal(Linear(200, 30, 30), red.GetChildNode("diffuse").m_NodeValueFloat4);

                Node map = Choose("Brick").GetChildNode("diffuse");
                Assert.Equal(OctaneNodeType.NODETYPE_TEXTURE_IMAGE, map.m_OctaneApiNodeType);
                // The expected path is the temp-folder image the sample drawing's Brick material
                // points to, taken over unchanged into the image texture node.
                Assert.Equal(Path.Combine(Path.GetTempPath(), "autocad-standin-brick.png"), map.m_NodeValueString);

                Node glass = Choose("Glass");
                Assert.Equal(OctaneNodeType.NODETYPE_MATERIAL_SPECULAR, glass.m_OctaneApiNodeType);
                Assert.Equal(1, glass.GetChildNode("fake_shadows").m_NodeValueInt3.x);

                Node walls = Choose("Walls");
                Assert.Equal(OctaneNodeType.NODETYPE_MATERIAL_GLOSSY, walls.m_OctaneApiNodeType);
                Assert.Equal(Linear(190, 170, 130), walls.GetChildNode("diffuse").m_NodeValueFloat4);
            });
        }

        [Fact]
        public void ChoosingASceneMaterialShowsItInTheMaterialTree()
        {
            Open();
            UiThread.Run(() =>
            {
                SetupForm form = UiManager.GetSetupForm();
                Node red = Choose("Red Plastic");
                Assert.Equal("Red Plastic", red.m_PinName);
                Assert.Contains(red, MaterialManager.m_Materials.Values);
                Assert.Contains("diffuse", form.materialTreeView.Nodes[0].Nodes.Cast<System.Windows.Forms.TreeNode>().Select(n => ((Node)n.Tag).m_PinName));
                Assert.NotEmpty(form.groupBoxMaterials.Controls);

                // Choosing the placeholder entry keeps the tree on the last material, and choosing
                // Red Plastic again returns the very same Node rather than a rebuilt one.
                Assert.Same(red, Choose(" Click to Select"));
                Assert.Same(red, Choose("Red Plastic"));
            });
        }

        [Fact]
        public void SaveToDefaultThenLoadFromDefaultBringsBackTheSavedValue()
        {
            Open("Default Test");
            UiThread.Run(() =>
            {
                // Messages are cleared first, so the Assert.Empty below only sees messages raised
                // by the save and load themselves.
                UiThread.Messages.Clear();
                Set(Choose("Default Test").GetChildNode("roughness"), 0.37f);
                MaterialManager.MenuCommand_SaveToDefault();
                // The value is changed after saving, so only a real load can bring 0.37 back; the
                // checks read it both from the node and from the engine.
                Set(Choose("Default Test").GetChildNode("roughness"), 0.9f);
                MaterialManager.MenuCommand_LoadFromDefault();
                Node loaded = (Node)UiManager.GetSetupForm().materialTreeView.Nodes[0].Tag;
                Assert.Equal(0.37f, loaded.GetChildNode("roughness").m_NodeValueFloat4.x);
                Assert.Equal(0.37f, Engine(loaded.GetChildNode("roughness")));
                Assert.Contains(loaded, MaterialManager.m_Materials.Values);
                Assert.Empty(UiThread.Messages);
            });

            // the saved default is what a new drawing's material of that name starts from
            Open("Default Test");
            UiThread.Run(() => Assert.Equal(0.37f, Choose("Default Test").GetChildNode("roughness").m_NodeValueFloat4.x));
        }

        [Fact]
        public void AFavouriteAppliedToAnotherMaterialGivesItTheSavedValues()
        {
            Open();
            UiThread.Run(() =>
            {
                SetupForm form = UiManager.GetSetupForm();
                Set(Choose("Red Plastic").GetChildNode("diffuse"), 0.1f, 0.6f, 0.2f);
                MaterialManager.SaveToFavourites("Green Gloss");
                Assert.Contains("Green Gloss", form.favouritesComboBox.Items.Cast<string>());

                Node brick = Choose("Brick");
                // Brick's diffuse is an image texture in the sample, so a diffuse node of
                // RGB-spectrum type with the saved colour shows that the favourite replaced the
                // tree. It becomes a new Node stored at Brick's index, still named Brick, and the
                // combo text goes back to its prompt.
                form.favouritesComboBox.SelectedItem = "Green Gloss";
                Node applied = (Node)form.materialTreeView.Nodes[0].Tag;
                Assert.NotSame(brick, applied);
                Assert.Equal("Brick", applied.m_PinName);
                Assert.Same(applied, MaterialManager.m_Materials[brick.m_ElementIndex.m_MaterialIndex]);
                Assert.Equal(OctaneNodeType.NODETYPE_TEXTURE_RGBSPECTRUM, applied.GetChildNode("diffuse").m_OctaneApiNodeType);
                Assert.Equal(new Float4(0.1f, 0.6f, 0.2f, 0), applied.GetChildNode("diffuse").m_NodeValueFloat4);
                Assert.Equal(" Select to apply favourite to material", form.favouritesComboBox.Text);
            });
        }

        [Fact]
        public void AnEmptyFavouriteNameSavesNothing()
        {
            Open();
            UiThread.Run(() =>
            {
                Choose("Red Plastic");
                string[] before = UiManager.GetSetupForm().favouritesComboBox.Items.Cast<string>().ToArray();
                // The list is copied before the call, so the comparison shows that an empty name
                // adds no entry.
                MaterialManager.SaveToFavourites("");
                Assert.Equal(before, UiManager.GetSetupForm().favouritesComboBox.Items.Cast<string>());
            });
        }

        [Fact]
        public void AMissingDefaultOrFavouriteOrABrokenImportKeepsTheMaterial()
        {
            Open();
            string broken = Path.Combine(Path.GetTempPath(), "material-tests-broken.xml");
            File.WriteAllText(broken, "<not a material");
            UiThread.Run(() =>
            {
                SetupForm form = UiManager.GetSetupForm();
                Node red = Choose("Red Plastic");
                MaterialManager.SaveToFavourites("Gone");
                // The favourite's file is deleted while its name stays in the combo box, so
                // picking "Gone" later has to fail at load time.
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + MaterialManager.favouritesFolder, "Gone.xml"));
                UiThread.Messages.Clear();

                MaterialManager.MenuCommand_LoadFromDefault();
                UiThread.FileName = broken;
                MaterialManager.MenuCommand_Import();
                form.favouritesComboBox.SelectedItem = "Gone";
                // Three failures are expected, each leaving one message: loading a default Red
                // Plastic does not have, importing the malformed XML, and the favourite without a
                // file. After all three, the map and the tree still hold the original Node.
                Assert.Equal(3, UiThread.Messages.Count);
                Assert.Same(red, MaterialManager.m_Materials[red.m_ElementIndex.m_MaterialIndex]);
                Assert.Same(red, form.materialTreeView.Nodes[0].Tag);
            });
        }

        [Fact]
        public void APastedPackagedImageKeepsItsFileNameAndPackageApart()
        {
            Open();
            string file = Path.Combine(Path.GetTempPath(), "material-tests-packaged.orbx");
            // The diffuse pin carries both a filename and a package attribute, and the bump pin
            // only a filename, so the paste below can show whether the package travels with the
            // file name.
            File.WriteAllText(file, "<material type=\"16\"><pin name=\"diffuse\" type=\"34\" filename=\"/maps/wood.png\" package=\"/pkgs/wood.orbx\"/>" +
                "<pin name=\"bump\" type=\"36\" filename=\"/maps/bump.png\"/></material>");
            UiThread.Run(() =>
            {
                SetupForm form = UiManager.GetSetupForm();
                Choose("Red Plastic");
                UiThread.FileName = file;
                MaterialManager.MenuCommand_LoadMaterialFromORBX();
                Node loaded = (Node)form.materialTreeView.Nodes[0].Tag;
                form.materialTreeView.SelectedNode = loaded.GetChildNode("diffuse").m_TreeNode;
                MaterialManager.MenuCommand_Copy();
                form.materialTreeView.SelectedNode = loaded.GetChildNode("bump").m_TreeNode;
                // Copying the diffuse image onto the bump pin must carry both the file name and
                // the package. The engine's filename attribute is then expected to hold the plain
                // file name, without the package.
                MaterialManager.MenuCommand_Paste();

                Node pasted = loaded.GetChildNode("bump");
                Assert.Equal("/maps/wood.png", pasted.m_NodeValueString);
                Assert.Equal("/pkgs/wood.orbx", pasted.m_Package);
                Assert.Equal("/maps/wood.png", OctaneWrapper.GetStringAttribute(pasted.m_OctaneApiNode, "filename"));
            });
        }

        [Fact]
        public void AnOrbxLoadReplacesTheMaterialInTheMeshPin()
        {
            // Unlike the other tests this one opens a viewport, because it also checks the
            // rendered image.
            ViewportTests.OpenViewport();
            string file = Path.Combine(Path.GetTempPath(), "material-tests-green.orbx");
            File.WriteAllText(file, "<material type=\"16\"><pin name=\"diffuse\" type=\"33\" value=\"0.05 0.8 0.05\"/></material>");
            UiThread.Run(() =>
            {
                IntPtr old = Choose("Red Plastic").m_OctaneApiNode;
                UiThread.FileName = file;
                MaterialManager.MenuCommand_LoadMaterialFromORBX();
                Node loaded = (Node)UiManager.GetSetupForm().materialTreeView.Nodes[0].Tag;
                IntPtr mesh = OctaneWrapper.GetPinNode(OctaneWrapper.GetPinNodeByName(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode, "mesh"), 0);
                Assert.NotEqual(old, loaded.m_OctaneApiNode);
                // The loaded material must be a new engine node, wired into the mesh under the pin
                // named after the material it replaced.
                Assert.Equal(loaded.m_OctaneApiNode, OctaneWrapper.GetPinNodeByName(mesh, "Red Plastic"));
                Assert.Equal("Red Plastic", loaded.m_PinName);

                // The render gets 500 ms to update. The colour check assumes the image centre
                // shows a surface that uses Red Plastic, which is now almost pure green (0.05,
                // 0.8, 0.05).
                UiThread.Pump(500);
                Bitmap image = ViewportTests.Image();
                Color centre = image.GetPixel(image.Width / 2, image.Height / 2);
                Assert.True(centre.G > 2 * centre.R, centre.ToString());
                UiManager.CloseViewport();
            });
        }

        [Fact]
        public void ReplaceOctaneApiNodeFindsThePinThroughAGeometryGroupAndInABareMesh()
        {
            PaletteTests.Open();
            UiThread.Run(() =>
            {
                IntPtr target = RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode;
                IntPtr[] names = { Marshal.StringToHGlobalAnsi("A"), Marshal.StringToHGlobalAnsi("B") };
                IntPtr mesh = OctaneWrapper.CreateObjectMesh();
                // The array is passed by reference to its first element, with a count of 2, giving
                // the mesh material pins A and B. m[0] and m[1] are connected to them, and m[2]
                // and m[3] are the replacements.
                OctaneWrapper.SetMaterialNames(mesh, ref names[0], 2);
                IntPtr[] m = Enumerable.Range(0, 4).Select(i => OctaneWrapper.CreateNode((int)OctaneNodeType.NODETYPE_MATERIAL_DIFFUSE)).ToArray();
                OctaneWrapper.SetPinNodeByPinNumber(mesh, 0, m[0]);
                OctaneWrapper.SetPinNodeByPinNumber(mesh, 1, m[1]);
                IntPtr group = OctaneWrapper.CreateNode((int)OctaneNodeType.NODETYPE_GEOMETRY_GROUP);
                OctaneWrapper.SetPinNodeByPinNumber(group, 0, mesh);

                // The first replacement goes through a geometry group that holds the mesh, the
                // second through the bare mesh. Each time only the pin that held the replaced node
                // changes.
                OctaneWrapper.SetPinNodeByPinName(target, "mesh", group);
                MaterialManager.ReplaceOctaneApiNode(m[0], m[2]);
                Assert.Equal(new[] { m[2], m[1] }, new[] { OctaneWrapper.GetPinNode(mesh, 0), OctaneWrapper.GetPinNode(mesh, 1) });

                OctaneWrapper.SetPinNodeByPinName(target, "mesh", mesh);
                MaterialManager.ReplaceOctaneApiNode(m[1], m[3]);
                Assert.Equal(new[] { m[2], m[3] }, new[] { OctaneWrapper.GetPinNode(mesh, 0), OctaneWrapper.GetPinNode(mesh, 1) });
                // The render target's mesh pin is cleared, so later tests do not find this
                // hand-built mesh.
                OctaneWrapper.SetPinNodeByPinName(target, "mesh", IntPtr.Zero);
            });
        }

        [Fact]
        public void LoadingAMaterialWhoseImageIsMissingReLinksItFromTheSearchFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder
            // and files from earlier runs cannot interfere.
            string folder = Path.Combine(Path.GetTempPath(), "material-tests-" + Guid.NewGuid().ToString("N"));
            string image = Path.Combine(folder, "maps", "tiles.png"), moved = Path.Combine(folder, "moved", "tiles.png");
            string xml = Path.Combine(folder, "tiles.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(image));
            Directory.CreateDirectory(Path.GetDirectoryName(moved));
            new Bitmap(4, 4).Save(image);
            Document doc = Drawings.Sample();
            ObjectId tiles = Drawings.Material(doc, "Tiles", new EntityColor(1, 1, 1), image);
            UiThread.Run(() =>
            {
                OctanePlugin.OctaneCommand();
                // The tree is saved while the image is still at its first path, so the first load
                // must keep that path and raise no message.
                MaterialManager.GetMaterialNode(new ElementIndex(tiles)).SaveNodeTreeToXmlFile(xml);
                // The search folder is the test's root folder, so once the image moves into the
                // "moved" subfolder, the search must look below the root to find it.
                UiManager.Configuration.MissingTexturemapsSearchFolder = folder;
                UiThread.Messages.Clear();

                Assert.Equal(image, Node.LoadNodeTreeFromXmlFile(xml).GetChildNode("diffuse").m_NodeValueString);
                Assert.Empty(UiThread.Messages);

                File.Move(image, moved);
                Assert.Equal(moved, Node.LoadNodeTreeFromXmlFile(xml).GetChildNode("diffuse").m_NodeValueString);
                Assert.Contains("Re-linked tiles.png to " + moved, UiThread.Messages);
                // The search folder lives in the shared configuration, so it is reset here to keep
                // later tests from re-linking images.
                UiManager.Configuration.MissingTexturemapsSearchFolder = "";
            });
            Directory.Delete(folder, true);
        }
    }
}
