/*
 * Bridges the AutoCAD drawing database and the Octane node wrapper. It converts coordinates and
 * units, turns AutoCAD materials or layers into Octane material node graphs, fills the setup
 * form's material and favourites combo boxes, and stores the default render target, material and
 * view node trees as XML inside Xrecords under a two-level sub-dictionary of the named objects
 * dictionary. All state is static, and m_CurrentDocument is the document that the combo box, load
 * and save routines work on, so StoreCurrentDocument has to run before them;
 * LoadAllOctaneInfoFromSceneSaveData calls it itself. Saving writes numbered keys from zero upward
 * and erases higher leftovers, and loading reads consecutive keys until the first gap, so both
 * routines rely on the same numbering.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using System.Diagnostics;

namespace Cysarel.OctaneRender.AutoCADPlugin
{

    /// <summary>
    /// Every member apart from the nested UserData class is static, so callers use HostManager
    /// directly and never create an instance.
    /// </summary>
    public class HostManager
    {
        // variables and constants:
        public const string m_HostName = "AutoCAD";
        public const string m_PluginId = "PLORAUTC";
        public const string m_WrapperDll = "Octane2WrapperADemo.dll";
        /// <summary>
        /// ConvertAxis divides every coordinate by this value, so at 1.0 geometry passes through
        /// unscaled before the scene scale factor is applied.
        /// </summary>
        public const float m_GeometryDownscaleFactor = 1.0f;
        /// <summary>
        /// Used only for the X and Y scale of the diffuse image texture transform in
        /// ConvertMaterial; the bump map transform uses a literal 1 instead.
        /// </summary>
        private const float m_TextureImageScale = 1.0f;

        // view save/load constants:
        private const string m_ViewSavePrefix = "OctaneView";
        /// <summary>
        /// Materials use the same scheme as views, e.g. "OctaneMaterial0", "OctaneMaterial1", with
        /// contiguous numbering that the save routine maintains.
        /// </summary>
        private const string m_MaterialSavePrefix = "OctaneMaterial";
        /// <summary>
        /// Unlike the material and view keys, this key carries no counter: exactly one Xrecord
        /// holds the default render target tree.
        /// </summary>
        private const string m_RendertargetSavePrefix = "OctaneRendertarget";
        /// <summary>
        /// Key of the outer dictionary placed in the named objects dictionary; GetLinkDictionaryId
        /// looks for m_ApplicationDict inside it, and that inner dictionary holds all the Xrecords.
        /// </summary>
        private const string m_CompanyDict = "CysarelLinks";
        private const string m_ApplicationDict = "CysarelLinkedObjects";

        /// <summary>
        /// Conversion factor from drawing units to meters; it stays 1.0 until SetSceneUnits runs
        /// and is exposed read-only through UnitScale.
        /// </summary>
        private static double m_UnitScale = 1.0;
        /// <summary>
        /// Stays null until StoreCurrentDocument runs. Both combo box routines and
        /// SaveAllOctaneInfoToSceneSaveData read it, and only the save routine checks it for null
        /// first, so the document must be stored before the combo boxes are filled.
        /// </summary>
        private static Document m_CurrentDocument = null;

        // functions:
        public class UserData  // used to store user data in selection combo boxes.
        {
            /// <summary>
            /// Pairs the text shown in a combo box with the element index it stands for, so a
            /// selected item can be turned back into a drawing object.
            /// </summary>
            private ElementIndex _value;
            private string _name;
            public ElementIndex Value
            {
                get { return _value; }
                set { _value = value; }
            }

            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="name">Combo box display text</param>
            /// <param name="value">Stores the AutoCAD object index / id</param>
            public UserData(string name, ElementIndex value)
            {
                _name = name;
                _value = value;
            }

            /// <summary>
            /// A WinForms ComboBox displays each item's ToString, so the sorted material combo
            /// boxes show and order entries by this name; the leading space in " Click to Select"
            /// places that placeholder ahead of names that begin with letters or digits.
            /// </summary>
            public override string ToString()
            {
                return _name;
            }
        }
        /// <summary>
        /// Read-only view of m_UnitScale; SetSceneUnits is the only method that changes it.
        /// </summary>
        public static double UnitScale
        {
            get { return m_UnitScale; }
        }

        /// <summary>
        /// Returns the current document
        /// </summary>
        /// <returns>ElementIndex class containing the handle to the current document</returns>
        public static ElementIndex GetProjectBrowserElement()
        {
            // Returns an index that wraps ObjectId.Null on every call;
            // LoadAllOctaneInfoFromSceneSaveData gives it to the restored default render target,
            // so that node is tied to no drawing object.
            ElementIndex ret = new ElementIndex(ObjectId.Null);
            return ret;
        }

        /// <summary>
        /// Sets the scene units to a conversion factor of the given unit value
        /// to meters
        /// </summary>
        /// <param name="unitsValue">New unit value</param>
        public static void SetSceneUnits(UnitsValue unitsValue)
        {
            // The factor converts the given unit into meters, e.g. Millimeters gives 0.001 and
            // Inches gives 0.0254, and it replaces any earlier value.
            m_UnitScale = UnitsConverter.GetConversionFactor(unitsValue, UnitsValue.Meters);
        }

        /// <summary>
        /// Returns if the current view of the 3d model space is perspective
        /// </summary>
        /// <returns></returns>
        public static bool IsCurrentView3dPerspective()
        {
            // Starts as true and only a paper space view clears it, so the result does not depend
            // on the view's perspective flag, unlike IsCurrentViewPerspective.
            bool ret = true;
            // Reads the active MDI document rather than m_CurrentDocument, so the answer follows
            // whichever drawing currently has focus.
            Document doc = ApplicationServices.DocumentManager.MdiActiveDocument;
            ViewTableRecord viewTableRecord = doc.Editor.GetCurrentView();
            if (viewTableRecord.IsPaperspaceView)
            {
                ret = false;
            }
            // The view record returned by GetCurrentView is disposed once the flag has been read.
            viewTableRecord.Dispose();
            return ret;
        }

        /// <summary>
        /// Returns if the current view is perspective
        /// </summary>
        /// <returns></returns>
        public static bool IsCurrentViewPerspective()
        {
            // Returns true only when the current view has perspective turned on; a paper space
            // view is not treated differently here.
            bool ret = false;
            Document doc = ApplicationServices.DocumentManager.MdiActiveDocument;
            ViewTableRecord viewTableRecord = doc.Editor.GetCurrentView();
            if (viewTableRecord.PerspectiveEnabled)
            {
                ret = true;
            }
            viewTableRecord.Dispose();
            return ret;
        }


        /// <summary>
        /// Converts an x,y,z axis to OctaneRender's coordinate system
        /// </summary>
        /// <param name="x">Input x</param>
        /// <param name="y">Input y</param>
        /// <param name="z">Input z</param>
        /// <returns>Converted Octane vector</returns>
        public static ApiVector ConvertAxis(double x, double y, double z)
        {
            // get the conversion factor to apply from the user-facing float parameter

            float factor = (float)UiManager.Configuration.SceneScaleFactor;

            // apply conversion:

            ApiVector outputAxis;
            // The axes are remapped so that drawing Z becomes output Y and the negated drawing Y
            // becomes output Z. Each double is cast to float before scaling. Example: (1, 2, 3)
            // with SceneScaleFactor 2 and downscale 1 gives x = 2, y = 6, z = -4.
            outputAxis.x = (((float)x / m_GeometryDownscaleFactor) * factor);
            outputAxis.y = (((float)z / m_GeometryDownscaleFactor) * factor);
            outputAxis.z = (((float)-y / m_GeometryDownscaleFactor) * factor);

            return outputAxis;
        }

        /// <summary>
        /// Converts an x,y,z axis to OctaneRender's coordinate system
        /// </summary>
        /// <param name="X">Input x</param>
        /// <param name="Y">Input y</param>
        /// <param name="Z">Input z</param>
        /// <returns>Converted Octane vector</returns>
        public static ApiVector ConvertAxis(int X, int Y, int Z)
        {
            // Uses the same axis swap as the double overload but does not apply SceneScaleFactor,
            // so (1, 2, 3) always becomes (1, 3, -2) while the downscale factor is 1.
            ApiVector convertedVector;
            convertedVector.x = ((float)X) / m_GeometryDownscaleFactor;
            convertedVector.y = ((float)Z) / m_GeometryDownscaleFactor;
            convertedVector.z = (((float)Y) / m_GeometryDownscaleFactor) * -1;

            return convertedVector;
        }


        /// <summary>
        /// Converts AutoCAD material to the octane api material (nodegraph)
        /// </summary>
        /// <param name="material">AutoCAD material</param>
        /// <returns></returns>
        public static Node ConvertMaterial(Material material)
        {
            // Builds an Octane material node in the wrapper and then mirrors it as a plugin Node
            // tree; the branch chosen below decides whether any colour or textures are copied.
            IntPtr OctaneMaterial = IntPtr.Zero;
            // A transparent-looking material goes to the specular node when its translucence
            // exceeds the configured threshold or its opacity percentage times 100 falls below it.
            // Example: with a threshold of 50, an opacity of 0.4 gives 40 and picks specular,
            // while 0.6 gives 60 and stays glossy unless translucence also exceeds 50.
            if (material.Translucence > UiManager.GetConfiguration().m_ConfigurationData.TransparencyTransmittance ||
                material.Opacity.Percentage * 100 < UiManager.GetConfiguration().m_ConfigurationData.TransparencyTransmittance)
            {
                // The specular branch only names the node and sets fake_shadows; the diffuse
                // colour, textures and gloss of the AutoCAD material are not carried over here.
                OctaneMaterial = OctaneWrapper.CreateNode((int)OctaneNodeType.NODETYPE_MATERIAL_SPECULAR);
                OctaneWrapper.SetName(OctaneMaterial, material.Name);
                IntPtr fakeShadowsPin = OctaneWrapper.GetPinNodeByName(OctaneMaterial, "fake_shadows");
                // The fake_shadows pin receives Int3(1, 0, 0), so only its first component is set
                // to 1.
                OctaneWrapper.SetInt3Param(fakeShadowsPin, 0, new Int3(1, 0, 0));
            }
            else
            {
                // Every material that does not pass the transparency test becomes a glossy node,
                // which receives specular, roughness, index, opacity, diffuse and bump settings
                // below.
                OctaneMaterial = OctaneWrapper.CreateNode((int)OctaneNodeType.NODETYPE_MATERIAL_GLOSSY);
                OctaneWrapper.SetName(OctaneMaterial, material.Name);

                IntPtr specularPin = OctaneWrapper.GetPinNodeByName(OctaneMaterial, "specular");
                // The specular level comes from the plugin configuration, not from the AutoCAD
                // material; only the first Float4 component carries the scalar.
                OctaneWrapper.SetFloat4Param(specularPin, 0, new Float4((float)(UiManager.GetConfiguration().m_ConfigurationData.DefaultSpecular), 0, 0, 0));
                IntPtr roughness = OctaneWrapper.GetPinNodeByName(OctaneMaterial, "roughness");
                // Roughness is the inverse of AutoCAD gloss, e.g. a gloss of 0.8 gives a roughness
                // of 0.2 and a gloss of 1.0 gives 0.
                OctaneWrapper.SetFloat4Param(roughness, 0, new Float4((float)(1.0 - material.Specular.Gloss), 0, 0, 0));

                IntPtr index = OctaneWrapper.GetPinNodeByName(OctaneMaterial, "index");
                // The index pin is set to a fixed 3.0 whatever the source material says.
                OctaneWrapper.SetFloat4Param(index, 0, new Float4(3.0f, 0.0f, 0.0f, 0.0f));

                IntPtr opacity = OctaneWrapper.GetPinNodeByName(OctaneMaterial, "opacity");
                // Opacity is copied as the raw percentage value, without the times-100 scaling
                // used in the branch test above.
                OctaneWrapper.SetFloat4Param(opacity, 0, new Float4((float)(material.Opacity.Percentage), 0, 0, 0));


                // get any diffuse file path:
                string fileName = "";
                // fileName stays empty unless the diffuse map holds an ImageFileTexture, so any
                // other kind of texture falls through to the flat colour branch.
                MaterialDiffuseComponent MatDifComp = material.Diffuse;
                ImageFileTexture diffuseTexture = MatDifComp.Map.Texture as ImageFileTexture;
                if (diffuseTexture != null)
                {
                        fileName = diffuseTexture.SourceFileName;
                }

                if (fileName != "")
                {
                    // Builds a chain of nodes: an image texture in the material's diffuse pin, a
                    // transform inside the texture and a scale value inside the transform, each
                    // created inside its parent's pin.
                    IntPtr diffuseIMapNode = OctaneWrapper.CreateInternalNode(OctaneMaterial, "diffuse", (int)Node.Type.NT_TEX_IMAGE);
                    OctaneWrapper.SetStringAttribute(diffuseIMapNode, "filename", fileName);
                    IntPtr pin = OctaneWrapper.GetPinNodeByName(diffuseIMapNode, "power");
                    OctaneWrapper.SetFloat4Param(pin, 0, new Float4(1, 0, 0, 0));
                    IntPtr transformNode = OctaneWrapper.CreateInternalNode(diffuseIMapNode, "transform", (int)Node.Type.NT_TRANSFORM);

                    IntPtr scaleNode = OctaneWrapper.CreateInternalNode(transformNode, "scale", (int)Node.Type.NT_FLOAT);
                    // Scales the texture by m_TextureImageScale on X and Y; the last two
                    // components are unused zeros.
                    OctaneWrapper.SetFloat4Param(scaleNode, 0, new Float4(m_TextureImageScale, m_TextureImageScale, 0, 0));
                }
                else
                {
                    // When there is no image texture, the diffuse pin receives a flat RGB node
                    // taken from the material's diffuse colour.
                    IntPtr diffuseColorNode = OctaneWrapper.CreateInternalNode(OctaneMaterial, "diffuse", (int)Node.Type.NT_RGB);
                    MaterialDiffuseComponent DifComp = material.Diffuse;
                    EntityColor col = DifComp.Color.Color;
                    // Each 0–255 channel is divided by 255 and then passed through
                    // ConvertRgbToLinear, e.g. a red of 255 enters as 1.0 and 128 as about 0.502;
                    // alpha is set to 0.
                    Float4 correctedDiffuse = Node.ConvertRgbToLinear(new Float4(((float)col.Red) / 255.0f, ((float)material.Diffuse.Color.Color.Green) / 255.0f, ((float)material.Diffuse.Color.Color.Blue) / 255.0f, 0.0f));
                    OctaneWrapper.SetFloat4Param(diffuseColorNode, 0, correctedDiffuse);
                }

                // Clears the diffuse result so that a diffuse filename cannot be mistaken for a
                // bump filename in the check below.
                fileName = "";
                ImageFileTexture bumpTexture = material.Bump.Texture as ImageFileTexture;
                if (bumpTexture != null)
                {
                        fileName = bumpTexture.SourceFileName;
                }
                if (fileName != "")
                {
                    // The bump map uses a float texture node rather than an image node, and both
                    // its power and gamma pins are set to 1.
                    IntPtr bumpMapNode = OctaneWrapper.CreateInternalNode(OctaneMaterial, "bump", (int)Node.Type.NT_TEX_FLOAT);
                    OctaneWrapper.SetStringAttribute(bumpMapNode, "filename", fileName);
                    IntPtr pin = OctaneWrapper.GetPinNodeByName(bumpMapNode, "power");
                    OctaneWrapper.SetFloat4Param(pin, 0, new Float4(1, 0, 0, 0));
                    IntPtr gamma = OctaneWrapper.GetPinNodeByName(bumpMapNode, "gamma");
                    OctaneWrapper.SetFloat4Param(gamma, 0, new Float4(1, 0, 0, 0));
                    IntPtr transformNode = OctaneWrapper.CreateInternalNode(bumpMapNode, "transform", (int)Node.Type.NT_TRANSFORM);

                    IntPtr scaleNode = OctaneWrapper.CreateInternalNode(transformNode, "scale", (int)Node.Type.NT_FLOAT);
                    // The bump transform always uses a 1 × 1 scale, independent of
                    // m_TextureImageScale.
                    OctaneWrapper.SetFloat4Param(scaleNode, 0, new Float4(1, 1, 0, 0));
                }
            }

            // Wraps the wrapper node graph that was just built into the plugin's Node tree, named
            // after the AutoCAD material and with no parent.
            Node newMaterialNode = Node.CreateNodesFromOctaneApiNodes(OctaneMaterial, material.Name, null);
            return newMaterialNode;
        }

        /// <summary>
        /// Converts layer to the octane api material (nodegraph)
        /// </summary>
        /// <param name="layer">AutoCAD layer</param>
        /// <returns></returns>
        public static Node ConvertMaterial(LayerTableRecord layer)
        {
            // A layer always becomes a glossy material, and only its colour is carried over; there
            // is no transparency test and no textures.
            IntPtr OctaneMaterial = OctaneWrapper.CreateNode((int)OctaneNodeType.NODETYPE_MATERIAL_GLOSSY);
            OctaneWrapper.SetName(OctaneMaterial, layer.Name);

            IntPtr diffuseColorNode = OctaneWrapper.CreateInternalNode(OctaneMaterial, "diffuse", (int)Node.Type.NT_RGB);
            // ColorValue gives the layer colour as RGB, which is scaled to 0–1 and linearized the
            // same way as a material's flat diffuse colour.
            Float4 correctedDiffuse = Node.ConvertRgbToLinear(new Float4(((float)layer.Color.ColorValue.R) / 255.0f, ((float)layer.Color.ColorValue.G) / 255.0f, ((float)layer.Color.ColorValue.B) / 255.0f, 0.0f));
            OctaneWrapper.SetFloat4Param(diffuseColorNode, 0, correctedDiffuse);

            Node newMaterialNode = Node.CreateNodesFromOctaneApiNodes(OctaneMaterial, layer.Name, null);
            return newMaterialNode;
        }

        /// <summary>
        /// Populate the scene object combo boxes
        /// </summary>
        public static void PopulateSceneMaterialsComboBox()
        {
            // 4. (materials) from the scene material objects combo box (in the setup form)
            // allows the user to choose a material to edit it's octane nodegraph

            try
            {
                // The list is cleared and Sorted is switched on before any item is added, so every
                // later Add lands in name order.
                UiManager.GetSetupForm().sceneMaterialsComboBox.Items.Clear();
                UiManager.GetSetupForm().sceneMaterialsComboBox.Sorted = true;

                // add a 'Click to Select' first item:

                HostManager.UserData firstItemData = new UserData(" Click to Select", new ElementIndex(HostManager.NullElementId()));
                UiManager.GetSetupForm().sceneMaterialsComboBox.Items.Add(firstItemData);
                UiManager.GetSetupForm().sceneMaterialsComboBox.SelectedItem = firstItemData;

                // Records every id already added so that a material or layer reached twice appears
                // only once; the material and layer passes share this list.
                List<ObjectId> materialIdsInComboBox = new List<ObjectId>();

                // Opens the transaction on m_CurrentDocument, so StoreCurrentDocument must have
                // run earlier or this line throws, and the exception is reported by the catch
                // below.
                Transaction transaction = m_CurrentDocument.TransactionManager.StartTransaction();
                using (transaction)
                {
                    DBDictionary materialDictionary = transaction.GetObject(m_CurrentDocument.Database.MaterialDictionaryId, OpenMode.ForRead) as DBDictionary;
                    foreach (DBDictionaryEntry dbDictionaryEntry in materialDictionary)
                    {
                        ObjectId materialId = dbDictionaryEntry.Value;

                        // Erased entries and invalid ids are skipped before GetObject, which would
                        // otherwise fail on them.
                        if (!(materialId.IsEffectivelyErased || materialId.IsErased))
                        {
                            if (materialId.IsValid)
                            {
                                // ObjectId.GetObject opens the material through the top
                                // transaction started above, so the opened object belongs to that
                                // transaction.
                                object materialObject = materialId.GetObject(OpenMode.ForRead);
                                Material material = materialObject as Material;

                                if (material != null)
                                {
                                    if (!materialIdsInComboBox.Contains(material.Id))
                                    {
                                        // The "ByLayer" material is left out because each layer is
                                        // listed in its own right in the next loop.
                                        if (material.Name != "ByLayer")
                                        {
                                            UiManager.GetSetupForm().sceneMaterialsComboBox.Items.Add(new HostManager.UserData(material.Name, new ElementIndex(material.Id)));
                                            materialIdsInComboBox.Add(material.Id);
                                        }
                                    }
                                    material.Dispose();
                                }
                            }
                        }
                    }
                    materialDictionary.Dispose();


                    LayerTable layerTable = transaction.GetObject(m_CurrentDocument.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
                    // Layers are added to the same combo box as materials, each item holding the
                    // layer's own id, so a user can edit the Octane material that
                    // ConvertMaterial(LayerTableRecord) builds for ByLayer geometry.
                    foreach (ObjectId LayerId in layerTable)
                    {
                        if (!(LayerId.IsEffectivelyErased || LayerId.IsErased))
                        {
                            if (LayerId.IsValid)
                            {
                                object layerObject = LayerId.GetObject(OpenMode.ForRead);
                                LayerTableRecord layer = layerObject as LayerTableRecord;

                                if (layer != null)
                                {
                                    if (!materialIdsInComboBox.Contains(layer.Id))
                                    {
                                        UiManager.GetSetupForm().sceneMaterialsComboBox.Items.Add(new HostManager.UserData(layer.Name, new ElementIndex(layer.Id)));
                                        materialIdsInComboBox.Add(layer.Id);
                                    }
                                    layer.Dispose();
                                }
                            }
                        }
                    }
                    layerTable.Dispose();

                    // The transaction only read objects; committing it ends it normally before the
                    // using block disposes it.
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user through UiManager instead of propagating to the
                // caller.
                UiManager.DisplayException("PopulateSceneMaterialsComboBox", ex);
            }
        }

        /// <summary>
        /// Populate the selection object combo boxes
        /// </summary>
        public static void PopulateSelectionMaterialsComboBox()
        {
            Debug.WriteLine("PopulateSelectionMaterialsComboBox");

            try
            {
                // Resets the selection list in the same way as the scene list, so it never keeps
                // entries from an earlier selection.
                UiManager.GetSetupForm().selectionMaterialsComboBox.Items.Clear();
                UiManager.GetSetupForm().selectionMaterialsComboBox.Sorted = true;

                // add a 'Click to Select' first item:

                HostManager.UserData firstItemData = new UserData(" Click to Select", new ElementIndex(HostManager.NullElementId()));
                UiManager.GetSetupForm().selectionMaterialsComboBox.Items.Add(firstItemData);
                UiManager.GetSetupForm().selectionMaterialsComboBox.SelectedItem = firstItemData;

                // The selection comes from the active document's editor, while the transaction
                // below uses m_CurrentDocument; the two are expected to be the same drawing.
                Editor editor = ApplicationServices.DocumentManager.MdiActiveDocument.Editor;
                // SelectImplied returns the pickfirst set that is already selected. If nothing is
                // selected the status is not OK and the combo box keeps only the placeholder.
                PromptSelectionResult selectionResult = editor.SelectImplied();
                if (selectionResult.Status == PromptStatus.OK)
                {
                    SelectionSet selSet = selectionResult.Value;

                    List<ObjectId> materialIdsInComboBox = new List<ObjectId>();

                    // add materials to the object combo box from both the layers and directly applied materials:
                    Transaction transaction = m_CurrentDocument.TransactionManager.StartTransaction();
                    using (transaction)
                    {
                        foreach (ObjectId id in selSet.GetObjectIds())
                        {
                            if (!(id.IsEffectivelyErased || id.IsErased))
                            {
                                if (id.IsValid)
                                {
                                    // get the entity the object id is attached to:

                                    object entityObject = id.GetObject(OpenMode.ForRead);
                                    Entity entity = entityObject as Entity;

                                    if (entity != null)
                                    {
                                        // An entity that follows its layer's material is listed
                                        // under its layer's name and id, and any other entity
                                        // under its material. Example: two ByLayer entities on
                                        // layer "Walls" plus one entity with material "Glass" give
                                        // two items after the placeholder.
                                        if (entity.Material == "ByLayer")
                                        {
                                            if (!materialIdsInComboBox.Contains(entity.LayerId))
                                            {
                                                UiManager.GetSetupForm().selectionMaterialsComboBox.Items.Add(new HostManager.UserData(entity.Layer, new ElementIndex(entity.LayerId)));
                                                materialIdsInComboBox.Add(entity.LayerId);
                                            }
                                        }
                                        else
                                        {
                                            if (!materialIdsInComboBox.Contains(entity.MaterialId))
                                            {
                                                UiManager.GetSetupForm().selectionMaterialsComboBox.Items.Add(new HostManager.UserData(entity.Material, new ElementIndex(entity.MaterialId)));
                                                materialIdsInComboBox.Add(entity.MaterialId);
                                            }
                                        }
                                        // The entity is disposed after use, as the materials and
                                        // layers are in the scene list.
                                        entity.Dispose();
                                    }
                                }
                            }
                        }

                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("PopulateSelectionMaterialsComboBox", ex);
            }
        }

        /// <summary>
        /// DEPRECIATED.  Only here for reference.
        /// </summary>
        public static void DEPRECIATED_HandleViewChangeEvent()
        {
            // Switches the renderer to the render target stored for the active model space view,
            // or to the default scene render target when that view has none.
            try
            {
                // get new active render target:
                ElementIndex ActiveViewElementIndex = GetActive3dView();
                if (ActiveViewElementIndex != null)
                {
                    // find new render target in view node dictionary:
                    Node currentRenderTargetNode = ViewManager.GetViewNode(ActiveViewElementIndex);

                    // if new active node is inside dictionary:
                    if (currentRenderTargetNode != null)
                    {
                        IntPtr viewportPauseStatePlaceholder = IntPtr.Zero;
                        // With RefreshOnViewChange on, the new target is simply made current and
                        // the viewport is refreshed. Otherwise the swap below keeps the running
                        // render going by carrying the old target's mesh pin across.
                        if (UiManager.GetConfiguration().m_ConfigurationData.RefreshOnViewChange)
                        {
                            RenderManager.SetCurrentRenderTarget(currentRenderTargetNode);
                            if (UiManager.IsViewportOpen())
                            {
                                RenderManager.MenuCommand_Refresh();
                            }
                        }
                        else
                        {
                            // make sure the any current renderTarget has octane node graph allocated:
                            if (currentRenderTargetNode.m_OctaneApiNode == IntPtr.Zero)
                            {
                                // A stored view node may not have its wrapper graph yet, and the
                                // steps below read m_OctaneApiNode, so the graph is built first.
                                currentRenderTargetNode.CreateOctaneApiNodesForAllPins();
                            }

                            // get the old pause state:
                            if ((UiManager.IsViewportOpen()) && (RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode != IntPtr.Zero))
                            {
                                // Takes the old current target's mesh pin node before the switch,
                                // so the same geometry can be attached to the new target.
                                viewportPauseStatePlaceholder = OctaneWrapper.GetPinNodeByName(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode, "mesh");
                            }

                            // now set the new render target:
                            RenderManager.SetCurrentRenderTarget(currentRenderTargetNode);

                            // update the camera locked checkbox in the viewport window
                            UiManager.GetViewportForm().cameraLockCheckBox.Checked = RenderManager.GetCurrentRenderTargetNode().m_IsCameraLocked;

                            // set the pause state:
                            if (viewportPauseStatePlaceholder != IntPtr.Zero)
                            {
                                // Reattaches the captured mesh node to the new current target's
                                // mesh pin.
                                OctaneWrapper.SetPinNodeByPinName(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode, "mesh", viewportPauseStatePlaceholder);
                            }

                            // The resolution is adjusted for the newly loaded target before that
                            // target is handed to the render engine on the next line.
                            ViewManager.AdjustResolutionAfterLoadNewRendertarget();
                            OctaneWrapper.SetRenderTargetNode(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode);

                            // now update changes to the other materials (passing true skips the refresh inside UpdateChangeManager since octane
                            // already reset before setting the new rendertarget):
                            RenderManager.UpdateChangeManager(false);
                        }

                        // When no viewport window is open, rendering is paused so the engine does
                        // not keep running in the background.
                        if (!UiManager.IsViewportOpen())
                        {
                            OctaneWrapper.PauseRendering();
                        }

                        // Rebuilds the node tree display so that it shows the render target now in
                        // use.
                        ViewManager.RecreateTree();
                    }
                    else  // set 'default' rendertarget:
                    {
                        Node currentRenderTarget = RenderManager.GetCurrentRenderTargetNode();
                        // Switching to the default target happens only when it is not already
                        // current, so repeated view changes to unlinked views do no work.
                        if (currentRenderTarget != ViewManager.GetDefaultSceneRenderTargetNode())
                        {
                            IntPtr viewportPauseStatePlaceholder = IntPtr.Zero;
                            if (UiManager.GetConfiguration().m_ConfigurationData.RefreshOnViewChange)
                            {
                                RenderManager.SetCurrentRenderTarget(ViewManager.GetDefaultSceneRenderTargetNode());
                                if (UiManager.IsViewportOpen())
                                {
                                    RenderManager.MenuCommand_Refresh();
                                }
                            }
                            else
                            {
                                // make sure the default renderTarget has octane node graph allocated:
                                if (ViewManager.GetDefaultSceneRenderTargetNode().m_OctaneApiNode == IntPtr.Zero)
                                {
                                    // Same preparation as for a stored view node: the default
                                    // target needs its wrapper graph before it is made current.
                                    ViewManager.GetDefaultSceneRenderTargetNode().CreateOctaneApiNodesForAllPins();
                                }

                                // get the old pause state:
                                if ((UiManager.IsViewportOpen()) && (RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode != IntPtr.Zero))
                                {
                                    // Captures the outgoing target's mesh pin node, exactly as in
                                    // the branch for a stored view.
                                    viewportPauseStatePlaceholder = OctaneWrapper.GetPinNodeByName(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode, "mesh");
                                }

                                // now set the new render target:
                                RenderManager.SetCurrentRenderTarget(ViewManager.GetDefaultSceneRenderTargetNode());

                                // update the camera locked checkbox in the viewport window
                                UiManager.GetViewportForm().cameraLockCheckBox.Checked = RenderManager.GetCurrentRenderTargetNode().m_IsCameraLocked;

                                // set the pause state:
                                if (viewportPauseStatePlaceholder != IntPtr.Zero)
                                {
                                    OctaneWrapper.SetPinNodeByPinName(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode, "mesh", viewportPauseStatePlaceholder);
                                }

                                ViewManager.AdjustResolutionAfterLoadNewRendertarget();
                                OctaneWrapper.SetRenderTargetNode(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode);

                                // now update changes to the other materials (passing true skips the refresh inside UpdateChangeManager since octane
                                // already reset before setting the new rendertarget):
                                RenderManager.UpdateChangeManager(false);
                            }

                            if (!UiManager.IsViewportOpen())
                            {
                                OctaneWrapper.PauseRendering();
                            }

                            ViewManager.RecreateTree();
                        }
                    }
                }

                // Runs after either branch, and also when the active view is in paper space.
                SetAnimationButtonsStatus();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("HandleViewChangeEvent", ex);
            }
        }

        /// <summary>
        /// Meant to save out every open viewport activeCamera change to the Scene Save Data.  
        /// 
        /// Not currently used - but may be in the future.
        /// </summary>
        public static void SaveAllViewsToSceneSaveData()
        {
        }

        /// <summary>
        /// Stub for loading a given octane material node from the Scene Save Data; always returns null
        /// </summary>
        /// <param name="materialElementId"></param>
        /// <returns></returns>
        public static Node LoadMaterialFromSceneSaveData(ElementIndex materialElementId)
        {
            return null;
        }

        /// <summary>
        /// Load all of the octane info from the Scene Save Data
        /// </summary>
        public static void LoadAllOctaneInfoFromSceneSaveData()
        {
            // Rebuilds the in-memory render target, material and view nodes from the Xrecords
            // stored in the active drawing.
            try
            {
                // The status form is hidden on the early return when nothing is stored and at the
                // end of a normal load.
                StatusForm statusForm = new StatusForm("Loading Materials.  Please Wait...");

                // Makes the active document the stored one, so the load and any later save or
                // combo box fill work on the same drawing.
                StoreCurrentDocument();

                Transaction transaction = m_CurrentDocument.Database.TransactionManager.StartTransaction();

                using (transaction)
                {
                    // get any materials which are part of the document:
                    ObjectId LinkDictId = GetLinkDictionaryId(m_CurrentDocument.Database, false, transaction);

                    // Nothing has been saved in this drawing, so the empty transaction is
                    // committed and the method returns with the in-memory state unchanged.
                    if (LinkDictId.IsNull)
                    {
                        transaction.Commit();
                        statusForm.Hide();
                        return;
                    }

                    DBDictionary pDict = (DBDictionary)transaction.GetObject(LinkDictId, OpenMode.ForRead);

                    // load the rendertarget node tree

                    if (pDict.Contains(m_RendertargetSavePrefix))
                    {
                        // The render target Xrecord sits under a fixed key, and its result buffer
                        // holds only the XML text.
                        ObjectId storageObjectId = pDict.GetAt(m_RendertargetSavePrefix);
                        DBObject pObj = transaction.GetObject(storageObjectId, OpenMode.ForRead);
                        Xrecord pXREC = (pObj as Xrecord);

                        if (pXREC == null)
                        {
                            MessageBox.Show("Error : Blank rendertarget in LoadAllOctaneInfoFromSceneSaveData");
                        }
                        else
                        {
                            //Get the data from the Xrecord object
                            ResultBuffer pResultBuf = pXREC.Data; //----> Xrecord object has a ResultBuffer

                            if (pResultBuf == null)
                            {
                                MessageBox.Show("Error : Null result buffer in LoadAllOctaneInfoFromSceneSaveData");
                            }
                            else
                            {
                                // The layout of the result buffer matches the save routine:
                                // element 0 holds the XML string, and material and view records
                                // also hold a soft pointer id in element 1.
                                TypedValue[] pArray = pResultBuf.AsArray();

                                // get the serialized xml string:
                                TypedValue pValue = pArray[0];
                                string XmlSerializedString = pValue.Value as string;

                                // The XML is first turned into a Node tree, and
                                // CreateOctaneApiNodesForAllPins then builds the matching wrapper
                                // graph from it.
                                Node myNode = Node.LoadNodeTreeFromXmlString(XmlSerializedString);
                                myNode.CreateOctaneApiNodesForAllPins();

                                // The wrapper pointer is read before DeleteThisAndAllChildNodes
                                // runs and is used afterwards to build a fresh Node tree with
                                // CreateNodesFromOctaneApiNodes.
                                IntPtr octaneApiRenderTargetNode = myNode.m_OctaneApiNode;
                                if (octaneApiRenderTargetNode != IntPtr.Zero)
                                {

                                    // delete the existing octane net tree of the rendertarget node:

                                    myNode.DeleteThisAndAllChildNodes();

                                    // create the new nodes tree:

                                    myNode = Node.CreateNodesFromOctaneApiNodes(octaneApiRenderTargetNode, "default rendertarget", null);
                                    // The restored default target is tied to the null project
                                    // browser index rather than to a drawing object.
                                    myNode.m_ElementIndex = GetProjectBrowserElement();

                                    // The restored tree becomes both the default render target and
                                    // the current one.
                                    ViewManager.m_DefaultRenderTargetNode = myNode;
                                    RenderManager.SetCurrentRenderTarget(myNode);
                                }
                            }
                        }
                    }

                    // load all materials:

                    int LoadMaterialId = 0;
                    // Material keys are read in order from OctaneMaterial0 until the first missing
                    // number. Example: with keys 0, 1 and 3 stored, only 0 and 1 are loaded.
                    bool foundAllMaterials = false;

                    while (!foundAllMaterials)
                    {
                        // A key that exists but fails a check below still advances the counter, so
                        // one bad record does not stop the records after it from loading.
                        if (pDict.Contains(m_MaterialSavePrefix + LoadMaterialId.ToString()))
                        {
                            ObjectId storageObjectId = pDict.GetAt(m_MaterialSavePrefix + LoadMaterialId.ToString());
                            DBObject pObj = transaction.GetObject(storageObjectId, OpenMode.ForRead);
                            Xrecord pXREC = (pObj as Xrecord);

                            if (pXREC == null)
                            {
                                MessageBox.Show("Error : Blank material in LoadAllOctaneInfoFromSceneSaveData");
                            }
                            else
                            {
                                //Get the data from the Xrecord object
                                ResultBuffer pResultBuf = pXREC.Data; //----> Xrecord object has a ResultBuffer

                                if (pResultBuf == null)
                                {
                                    MessageBox.Show("Error : Null result buffer in LoadAllOctaneInfoFromSceneSaveData");
                                }
                                else
                                {
                                    TypedValue[] pArray = pResultBuf.AsArray();

                                    // get the serialized xml string:
                                    TypedValue pValue = pArray[0];
                                    string XmlSerializedString = pValue.Value as string;

                                    // get element id:
                                    pValue = pArray[1];
                                    // The soft pointer holds the AutoCAD object the material
                                    // belongs to; a record whose pointer is null is skipped.
                                    ObjectId materialElementId = (ObjectId)pValue.Value;

                                    if(!materialElementId.IsNull)
                                    {
                                        Node myNode = Node.LoadNodeTreeFromXmlString(XmlSerializedString);
                                        // A null tree from the XML is skipped instead of being
                                        // rebuilt.
                                        if (myNode != null)
                                        {
                                            myNode.CreateOctaneApiNodesForAllPins();
                                            IntPtr octaneApiMaterialNode = myNode.m_OctaneApiNode;
                                            // The name is read from the loaded tree before that
                                            // tree is deleted, and then given to the rebuilt tree.
                                            String name = myNode.m_PinName;


                                            if (octaneApiMaterialNode != IntPtr.Zero)
                                            {
                                                myNode.DeleteThisAndAllChildNodes();

                                                // create the new nodes tree:
                                                myNode = Node.CreateNodesFromOctaneApiNodes(octaneApiMaterialNode, name, null);
                                                myNode.m_ElementIndex = new ElementIndex(materialElementId);
                                                // The rebuilt material is registered under the
                                                // element index of its AutoCAD object.
                                                MaterialManager.AppendMaterialNode(myNode, myNode.m_ElementIndex);
                                            }
                                        }
                                    }
                                }
                            }
                            //increment the material id:
                            LoadMaterialId++;
                        }
                        else
                        {
                            foundAllMaterials = true;
                        }
                    }

                    // load all views:

                    int LoadViewId = 0;
                    // The same flag is reused to read the view keys, OctaneView0 upward, until the
                    // first missing number.
                    foundAllMaterials = false;
                    while (!foundAllMaterials)
                    {
                        // View keys follow the same contiguous numbering as the material keys, so
                        // a gap ends the loop.
                        if (pDict.Contains(m_ViewSavePrefix + LoadViewId.ToString()))
                        {
                            ObjectId storageObjectId = pDict.GetAt(m_ViewSavePrefix + LoadViewId.ToString());
                            DBObject pObj = transaction.GetObject(storageObjectId, OpenMode.ForRead);
                            Xrecord pXREC = (pObj as Xrecord);

                            if (pXREC == null)
                            {
                                MessageBox.Show("Error : Blank view in LoadAllOctaneInfoFromSceneSaveData");
                            }
                            else
                            {
                                //Get the data from the Xrecord object
                                ResultBuffer pResultBuf = pXREC.Data; //----> Xrecord object has a ResultBuffer

                                if (pResultBuf == null)
                                {
                                    MessageBox.Show("Error : Null result buffer in LoadAllOctaneInfoFromSceneSaveData");
                                }
                                else
                                {
                                    TypedValue[] pArray = pResultBuf.AsArray();

                                    // get the serialized xml string:
                                    TypedValue pValue = pArray[0];
                                    string XmlSerializedString = pValue.Value as string;

                                    // get element id:
                                    pValue = pArray[1];
                                    // The soft pointer in element 1 holds the view object the
                                    // render target node was stored for.
                                    ObjectId viewElementIndex = (ObjectId)pValue.Value;

                                    if (!viewElementIndex.IsNull)
                                    {
                                        Node viewNode = Node.LoadNodeTreeFromXmlString(XmlSerializedString);
                                        viewNode.CreateOctaneApiNodesForAllPins();
                                        IntPtr octaneApiViewNode = viewNode.m_OctaneApiNode;
                                        String name = viewNode.m_PinName;


                                        if (octaneApiViewNode != IntPtr.Zero)
                                        {
                                            viewNode.DeleteThisAndAllChildNodes();

                                            viewNode = Node.CreateNodesFromOctaneApiNodes(octaneApiViewNode, name, null);
                                            viewNode.m_ElementIndex = new ElementIndex(viewElementIndex);
                                            // The rebuilt view node is registered with ViewManager
                                            // under the id of its view.
                                            ViewManager.AppendViewNode(viewNode, viewNode.m_ElementIndex);
                                        }
                                    }
                                }
                            }

                            //increment the view id:
                            LoadViewId++;
                        }
                        else
                        {
                            foundAllMaterials = true;
                        }
                    }
                }

                // Hidden only after all three kinds of record have been processed.
                statusForm.Hide();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("LoadAllOctaneInfoFromSceneSaveData", ex);
            }
        }

        /// <summary>
        /// Gets the Id dictionary of the 'Octane link dictionary' within a given open document
        /// </summary>
        /// <param name="db"></param>
        /// <param name="createIfNotExisting"></param>
        /// <param name="tr"></param>
        /// <returns></returns>
        private static ObjectId GetLinkDictionaryId(Database db, bool createIfNotExisting, Transaction tr)
        {
            // Walks named objects dictionary → m_CompanyDict → m_ApplicationDict and returns the
            // id of the inner dictionary. When createIfNotExisting is false and either level is
            // missing, it returns ObjectId.Null.
            ObjectId linkDictId = ObjectId.Null;

            // First make sure our root custom NOD is there

            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // Neither level exists yet, so both dictionaries are created together when creation is
            // allowed.
            if (!nod.Contains(m_CompanyDict))
            {
                if (!createIfNotExisting)
                {
                    return ObjectId.Null;
                }
                DBDictionary CompanyRootNOD = new DBDictionary();
                // The named objects dictionary was opened for read, and SetAt needs write access,
                // so the open is upgraded first.
                nod.UpgradeOpen();
                nod.SetAt(m_CompanyDict, CompanyRootNOD);
                // Adding the new dictionary to the transaction makes it commit or roll back
                // together with the rest of the transaction's changes.
                tr.AddNewlyCreatedDBObject(CompanyRootNOD, true);

                DBDictionary AppRootNOD = new DBDictionary();
                // SetAt returns the id of the newly added inner dictionary, which is the id this
                // method hands back.
                linkDictId = CompanyRootNOD.SetAt(m_ApplicationDict, AppRootNOD);
                tr.AddNewlyCreatedDBObject(AppRootNOD, true);
            }
            else
            {
                // The outer dictionary already exists and is opened for read; it is upgraded only
                // if the inner one has to be added.
                DBDictionary CompanyRootNOD = (DBDictionary)tr.GetObject(nod.GetAt(m_CompanyDict), OpenMode.ForRead);
                if (!CompanyRootNOD.Contains(m_ApplicationDict))
                {
                    if (!createIfNotExisting)
                    {
                        return ObjectId.Null;
                    }
                    DBDictionary AppRootNOD = new DBDictionary();
                    // Write access is needed to add the missing inner dictionary to the existing
                    // outer one.
                    CompanyRootNOD.UpgradeOpen();
                    linkDictId = CompanyRootNOD.SetAt(m_ApplicationDict, AppRootNOD);
                    tr.AddNewlyCreatedDBObject(AppRootNOD, true);
                }
                else
                {
                    // Both levels already exist, so the existing inner dictionary's id is returned
                    // and nothing is written.
                    linkDictId = CompanyRootNOD.GetAt(m_ApplicationDict);
                }
            }
            return linkDictId;
        }

        /// <summary>
        /// Save all octane info to the Scene Save Data
        /// </summary>
        public static void SaveAllOctaneInfoToSceneSaveData()
        {
            // The document lock is declared outside the try so that the finally block can release
            // it on every exit after it was taken.
            DocumentLock documentLock = null;
            try
            {
                // Without a stored document there is no database to write to, so the user is told
                // and nothing is saved.
                if (m_CurrentDocument == null)
                {
                    MessageBox.Show("Error : Current document not set in SaveAllOctaneInfoToSceneSaveData");
                    return;
                }

                StatusForm statusForm = new StatusForm("Saving Materials.  Please Wait...");

                // Writing to the drawing database needs this lock; it is held until the finally
                // block disposes it.
                documentLock = m_CurrentDocument.LockDocument();

                ObjectId linkDictId = ObjectId.Null;

                // A first, separate transaction creates the dictionaries if needed and commits, so
                // the second transaction can open the inner dictionary for write by id.
                Transaction transaction1 = m_CurrentDocument.Database.TransactionManager.StartTransaction();
                using (transaction1)
                {
                    linkDictId = GetLinkDictionaryId(m_CurrentDocument.Database, true, transaction1);
                    transaction1.Commit();
                }

                // open the database entry or create one if not existing yet:
                Transaction documentTransaction = m_CurrentDocument.Database.TransactionManager.StartTransaction();
                using (documentTransaction)
                {
                    DBDictionary pDict = null; 
                    
                
                    try
                    {
                        // The inner dictionary is opened for write because Xrecords are added to
                        // it or erased from it below.
                        pDict = (DBDictionary)documentTransaction.GetObject(linkDictId, OpenMode.ForWrite);
                    }
                    catch (Exception ex1)
                    {
                       // Only an eLockViolation, matched by the exception message, ends the save
                       // early; the transaction is committed and the status form hidden before
                       // returning.
                       if(ex1.Message == "eLockViolation")
                        {
                            // opened by another user.. so fail gracefully:

                            documentTransaction.Commit();
                            statusForm.Hide();
                            return;
                        }
                    }

                    // save out all viewport data aswell:

                    int SaveMaterialId = 0;

                    // save to database:
                    string XmlSerializedString = "";

                    // The default render target is always written first, under its fixed key, with
                    // only the XML text in the buffer.
                    XmlSerializedString = ViewManager.m_DefaultRenderTargetNode.SaveNodeTreeToXmlString();

                    // Create a result buffer containing: 
                    ResultBuffer rb = new ResultBuffer(
                    new TypedValue((int)DxfCode.XTextString, XmlSerializedString));

                    // An existing Xrecord is reused by replacing its Data. When the key holds some
                    // other kind of object, that object is erased and a new Xrecord is created.
                    // Only new Xrecords are added to the dictionary and to the transaction.
                    bool requiresSave = false;
                    Xrecord pXREC = null;
                    
                    // Add an Xrecord object containing the result buffer to our NOD: 
                    if (pDict.Contains(m_RendertargetSavePrefix))
                    {
                        ObjectId storageObjectId = pDict.GetAt(m_RendertargetSavePrefix);
                        DBObject pObj = documentTransaction.GetObject(storageObjectId, OpenMode.ForWrite);
                        pXREC = (pObj as Xrecord);
                        if (pXREC == null)
                        {
                            pObj.Erase();
                            pXREC = new Xrecord();
                            requiresSave = true;
                        }
                    }
                    else
                    {
                        pXREC = new Xrecord();
                        requiresSave = true;
                    }

                    // With XlateReferences on, the object ids stored in the Xrecord are translated
                    // when AutoCAD deep-clones the record, so the soft pointers keep pointing at
                    // the copied objects.
                    pXREC.XlateReferences = true;
                    pXREC.Data = rb;
                    if (requiresSave)
                    {
                        pDict.SetAt(m_RendertargetSavePrefix, pXREC);
                        documentTransaction.AddNewlyCreatedDBObject(pXREC, true);
                    }

                    // Each material with a non-null material index gets the next number, so keys
                    // stay contiguous. Example: five materials, one of them with a null index, are
                    // written as OctaneMaterial0 to OctaneMaterial3.
                    foreach (Node materialNode in MaterialElementManager.m_Materials.Values)
                    {
                        if (!materialNode.m_ElementIndex.m_MaterialIndex.IsNull)
                        {
                            XmlSerializedString = materialNode.SaveNodeTreeToXmlString();

                            // Create a result buffer containing: 
                            rb = new ResultBuffer(
                            new TypedValue((int)DxfCode.XTextString, XmlSerializedString),
                            new TypedValue((int)DxfCode.SoftPointerId, materialNode.m_ElementIndex.m_MaterialIndex));

                            // The flags are reset for each material so that the previous record's
                            // decision does not carry over.
                            requiresSave = false;
                            pXREC = null;

                            // Add an Xrecord object containing the result buffer to our NOD: 
                            if (pDict.Contains(m_MaterialSavePrefix + SaveMaterialId.ToString()))
                            {
                                ObjectId storageObjectId = pDict.GetAt(m_MaterialSavePrefix + SaveMaterialId.ToString());
                                DBObject pObj = documentTransaction.GetObject(storageObjectId, OpenMode.ForWrite);
                                pXREC = (pObj as Xrecord);
                                if (pXREC == null)
                                {
                                    pObj.Erase();
                                    pXREC = new Xrecord();
                                    requiresSave = true;
                                }
                            }
                            else
                            {
                                pXREC = new Xrecord();
                                requiresSave = true;
                            }

                            pXREC.XlateReferences = true;
                            pXREC.Data = rb;
                            if (requiresSave)
                            {
                                pDict.SetAt(m_MaterialSavePrefix + SaveMaterialId.ToString(), pXREC);
                                documentTransaction.AddNewlyCreatedDBObject(pXREC, true);
                            }
                            SaveMaterialId++;
                        }
                    }


                    // it's possible old materials still inside the database:

                    bool foundAllMaterials = false;
                    // Erases any numbered material records above the ones just written. Example:
                    // five were saved earlier and three now, so keys 3 and 4 are erased and the
                    // loop stops at the missing key 5.
                    do
                    {
                        if (pDict.Contains(m_MaterialSavePrefix + SaveMaterialId.ToString()))
                        {
                            ObjectId storageObjectId = pDict.GetAt(m_MaterialSavePrefix + SaveMaterialId.ToString());
                            DBObject pObj = documentTransaction.GetObject(storageObjectId, OpenMode.ForWrite);
                            pObj.Erase();
                        }
                        else
                        {
                            foundAllMaterials = true;
                        }
                        // The counter also advances after the final miss; the loop exits right
                        // after, so this has no effect on what is stored.
                        SaveMaterialId++;
                    } while (!foundAllMaterials);



                    // save view nodes to the database:

                    SaveMaterialId = 0;
                    // The counter starts again at zero for views, which use the same
                    // reuse-or-create rule and their own OctaneView keys.
                    foreach (Node viewNode in ViewElementManager.m_Views.Values)
                    {
                        // Only views tied to an AutoCAD view object are saved, and only those
                        // consume a number.
                        if (!viewNode.m_ElementIndex.m_ViewIndex.IsNull)
                        {
                            XmlSerializedString = viewNode.SaveNodeTreeToXmlString();

                            // Create a result buffer containing: 
                            rb = new ResultBuffer(
                            new TypedValue((int)DxfCode.XTextString, XmlSerializedString),
                            new TypedValue((int)DxfCode.SoftPointerId, viewNode.m_ElementIndex.m_ViewIndex));

                            requiresSave = false;
                            pXREC = null;

                            // Add an Xrecord object containing the result buffer to our NOD: 
                            if (pDict.Contains(m_ViewSavePrefix + SaveMaterialId.ToString()))
                            {
                                ObjectId storageObjectId = pDict.GetAt(m_ViewSavePrefix + SaveMaterialId.ToString());
                                DBObject pObj = documentTransaction.GetObject(storageObjectId, OpenMode.ForWrite);
                                pXREC = (pObj as Xrecord);
                                if (pXREC == null)
                                {
                                    pObj.Erase();
                                    pXREC = new Xrecord();
                                    requiresSave = true;
                                }
                            }
                            else 
                            {
                                pXREC = new Xrecord();
                                requiresSave = true;
                            }

                            pXREC.XlateReferences = true;
                            pXREC.Data = rb;
                            if (requiresSave)
                            {
                            pDict.SetAt(m_ViewSavePrefix + SaveMaterialId.ToString(), pXREC);
                            documentTransaction.AddNewlyCreatedDBObject(pXREC, true);
                            }
                            SaveMaterialId++;
                        }
                    }


                    // it's possible old views still inside the database:

                    foundAllMaterials = false;
                    // Erases view records left from an earlier save with more views, so the
                    // loader's first gap falls right after the last view written now.
                    do
                    {
                        if (pDict.Contains(m_ViewSavePrefix + SaveMaterialId.ToString()))
                        {
                            ObjectId storageObjectId = pDict.GetAt(m_ViewSavePrefix + SaveMaterialId.ToString());
                            DBObject pObj = documentTransaction.GetObject(storageObjectId, OpenMode.ForWrite);
                            pObj.Erase();
                        }
                        else
                        {
                            foundAllMaterials = true;
                        }
                        SaveMaterialId++;
                    } while (!foundAllMaterials);


                    // finished:
                    documentTransaction.Commit();
                }

                // The status form is hidden after the commit of a successful save.
                statusForm.Hide();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("SaveAllOctaneInfoToSceneSaveData", ex);
            }
            finally
            {
                // Releases the document lock on both normal and early returns taken after the
                // lock, and after an exception.
                if (documentLock != null)
                {
                    documentLock.Dispose();
                }
            }
        }

        /// <summary>
        /// Gets the active scene viewport camera node
        /// </summary>
        /// <returns></returns>
        public static ElementIndex GetActive3dView()
        {
            // Returns null for a paper space view; for a model space view it returns an index
            // built from the current view record's Id.
            ElementIndex ret = null;
            Document doc = ApplicationServices.DocumentManager.MdiActiveDocument;
            ViewTableRecord viewTableRecord = doc.Editor.GetCurrentView();
            if (!viewTableRecord.IsPaperspaceView)
            {
                ret = new ElementIndex(viewTableRecord.Id);
            }
            viewTableRecord.Dispose();
            return ret;
        }

        /// <summary>
        /// Returns whether a scene transaction is open 
        /// </summary>
        /// <returns></returns>
        public static bool TransactionIsOpen()
        {
            return false;
        }


        /// <summary>
        /// (Host agnostic) returns the element ID for NULL
        /// </summary>
        /// <returns></returns>
        public static ObjectId NullElementId()
        {
            // Gives the null id used by the placeholder combo box items.
            return ObjectId.Null;
        }

        /// <summary>
        /// Returns whether the host is currently rendering an animation (places that aren't 3ds Max can just return 'false' 
        /// because they don't have access to such a flag)
        /// </summary>
        /// <returns></returns>
        public static bool IsRenderingAnimation()
        {
            return false;
        }

        /// <summary>
        /// Executes the sunStudy in the AutoCAD Environment
        /// </summary>
        public static void AnimateSunStudy()
        {
        }

        /// <summary>
        ///  Needed to make sure animation and sun buttons are ok to use
        ///  For 3Ds Max this is when the TIME slider changed. For Layout
        ///  we need to check the date and latitude as well
        /// </summary>
        public static void SetAnimationButtonsStatus()
        {

        }

        /// <summary>
        /// Stores the current document for later comparison
        /// </summary>
        public static void StoreCurrentDocument()
        {
            // get the current document:
            m_CurrentDocument = ApplicationServices.DocumentManager.MdiActiveDocument;
        }

        // compares the stored current document against the new current document:
        public static bool CurrentDocumentHasChanged()
        {
            // Before any document has been stored, this reports that nothing has changed.
            if (m_CurrentDocument == null)
            {
                return false;
            }

            // Returns true when the stored document is no longer the active MDI document, e.g.
            // after the user switches to another open drawing.
            return m_CurrentDocument.Equals(ApplicationServices.DocumentManager.MdiActiveDocument) == false;
        }


        /// <summary>
        /// Returns whether the current view is in 3d assuming it's always an acceptable 3D view
        /// </summary>
        /// <returns></returns>
        public static bool IsCurrentView3d()
        {
            return true;
        }

        /// <summary>
        /// Fills the favourites combo box on the shader browser from the directory to which
        /// the favourite materials are saved into
        /// </summary>
        /// <param name="setupForm">Setup form to fill its favourites combo box</param>
        public static void FillFavouritesComboBox(SetupForm setupForm)
        {
            // Lists the saved favourite materials by their file names and finishes with a
            // placeholder entry that is also selected.
            try
            {
                //get files of subdirectory from special local application data folder
                setupForm.favouritesComboBox.Items.Clear();

                // Favourites live in a fixed subfolder of the user's local application data
                // folder; it is created on first use so the file listing below does not throw.
                string directoryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                directoryPath += @"\OctaneRender for AutoCAD\Favourites";

                if (!System.IO.Directory.Exists(directoryPath))
                {
                    System.IO.Directory.CreateDirectory(directoryPath);
                }

                string filename;

                // Only .xml files directly inside the folder are listed, and each appears without
                // its extension, e.g. "Chrome.xml" shows as "Chrome".
                foreach (string filePath in System.IO.Directory.EnumerateFiles(directoryPath, "*.xml"))
                {
                    filename = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    setupForm.favouritesComboBox.Items.Add(filename);
                }

                // finally, add a 'Select to apply favourite to material text':
                setupForm.favouritesComboBox.Items.Add(" Select to apply favourite to material");
                // Selecting by an equal string finds the placeholder that was just added, so it is
                // what the combo box shows by default.
                setupForm.favouritesComboBox.SelectedItem = " Select to apply favourite to material";
            }
            catch (System.Exception ex)
            {
                UiManager.DisplayException("FillFavouritesComboBox", ex);
            }
        }


        /// <summary>
        /// Stub function for if the Host has a Sun Emitting option
        /// </summary>
        /// <returns></returns>
        public static bool HostSunTurnedOn()
        {
            return true;
        }
    }
}
