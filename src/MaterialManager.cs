/*
 * Keeps a static map from AutoCAD object ids to material node trees, and moves those trees between
 * the drawing, XML files under LocalApplicationData, ORBX files and the Octane scene. A tree is
 * built on demand in one of two ways: from a Defaults XML file named after the object, or by
 * converting the drawing's Material or LayerTableRecord. Most menu commands work on the tree at
 * the root or selected node of a TreeView, using a GroupBox for edit controls, so SetTreeView must
 * run first. After a new tree is swapped in, the old Octane node is usually repointed in the
 * render target's mesh pins. The TreeView and edit controls are then refilled and the change
 * manager is told to update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.IO;
using System.Xml;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
	/// <summary>
	/// Owns the material map; GetMaterialNode reads each key as the ObjectId of a Material or a
	/// LayerTableRecord, and each value is the root Node of that material's tree.
	/// </summary>
	public class MaterialElementManager
	{
		#region Material Management Fields and Structures

		/// <summary>
		/// Static, so it outlives any one window; FindMaterialNode, ReplaceNode and NodeIsAMaterial
		/// scan values linearly, costing one pass over all entries per call.
		/// </summary>
		public static Dictionary<ObjectId, Node> m_Materials = new Dictionary<ObjectId,Node>();

		#endregion
		
		/// <summary>
		/// Swaps in a new empty dictionary rather than clearing the old one, so code still holding
		/// the old reference keeps its entries.
		/// </summary>
		public static void CreateMaterialDictionary()
		{
			m_Materials = new Dictionary<ObjectId,Node>();
		}
	}

	public class MaterialManager : MaterialElementManager
	{
		#region Save and Load from file

		public const System.Environment.SpecialFolder materialsPath = System.Environment.SpecialFolder.LocalApplicationData;
		/// <summary>
		/// Appended to the LocalApplicationData path, so it starts with a backslash; Export and
		/// MenuCommand_Import open their file dialogs in this folder.
		/// </summary>
		public const string materialsFolder = "\\OctaneRender for AutoCAD\\Materials";
		public const string materialFileExtension = ".xml";
		/// <summary>
		/// Favourites are saved here as a cleansed name plus .xml, and LoadFromFavourites builds
		/// the same path from the combo box text.
		/// </summary>
		public const string favouritesFolder = "\\OctaneRender for AutoCAD\\Favourites";


		/// <summary>
		/// Set by SetTreeView; the menu commands that read Nodes[0] or SelectedNode throw
		/// NullReferenceException if it has not been set.
		/// </summary>
		private static TreeView m_TreeView;
		private static GroupBox m_NodeEditGroupBox;

		#region Helper functions

		/// <summary>
		/// Uses the default equality comparer for Node and checks every value in the map.
		/// </summary>
		public static bool NodeIsAMaterial(Node node)
		{
            return MaterialElementManager.m_Materials.ContainsValue(node);
		}

		/// <summary>
		/// Drops every entry by replacing the map; the trees and their Octane nodes are not touched
		/// here.
		/// </summary>
		public static void ClearAllMaterials()
		{
			CreateMaterialDictionary();
		}

		/// <summary>
		/// Finds the key whose value is oldNode, stores newNode there and gives it an ElementIndex
		/// built from that key. It then repoints the render target's pins from the old Octane node
		/// to the new one.
		/// </summary>
		public static void ReplaceNode(Node oldNode, Node newNode)
		{
			foreach (ObjectId key in m_Materials.Keys)
			{
				if (m_Materials[key] == oldNode)
				{
					m_Materials[key] = newNode;
					m_Materials[key].m_ElementIndex = new ElementIndex(key);
					ReplaceOctaneApiNode(oldNode.m_OctaneApiNode, newNode.m_OctaneApiNode);

					// Returning straight after the write ends the foreach before the enumerator
					// can observe the changed dictionary.
					return;
				}

			}
			// Reached only when oldNode is not a value in the map; the map and the scene are left
			// unchanged.
			System.Windows.Forms.MessageBox.Show("Internal Error - node not found in ReplaceNode.");
			
		}

		/// <summary>
		/// Returns the first node whose pin name equals the given name exactly, or null; with
		/// duplicate names the winner depends on dictionary enumeration order.
		/// </summary>
		private static Node FindMaterialNode(string materialName)
		{
			foreach (Node node in m_Materials.Values)
			{
				if (node.m_PinName == materialName)
				{
					return node;
				}
			}

			return null;
		}

		/// <summary>
		/// Walks the current render target's "mesh" pin and repoints every pin found holding
		/// oldOctaneApiNode to newOctaneApiNode. Each replacement triggers its own change-manager
		/// update.
		/// </summary>
		public static void ReplaceOctaneApiNode(IntPtr oldOctaneApiNode, IntPtr newOctaneApiNode)
		{
			// Does nothing when there is no render target or it has no Octane node yet.
			if (RenderManager.GetCurrentRenderTargetNode() != null && RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode != IntPtr.Zero)
			{
                IntPtr scatternode = OctaneWrapper.GetPinNodeByName(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode, "mesh");
				if (scatternode != IntPtr.Zero)
				{
					// A geometry group holds further geometry nodes in its pins, so the search
					// goes one level deeper than in the else branch.
					if (OctaneWrapper.GetNodeType(scatternode) == (int)OctaneNodeType.NODETYPE_GEOMETRY_GROUP)
					{
						IntPtr scatterGeoOutput = scatternode;
                        if (scatterGeoOutput != IntPtr.Zero)
						{
                            int scatterGeoOutputCount = OctaneWrapper.GetPinCount(scatterGeoOutput);
							// Example: a group with pins [A, B], where A's pins are [old, x], gets
							// A's pin 0 set to the new node; B's pins are then checked the same
							// way.
							for (int j = 0; j < scatterGeoOutputCount; ++j)
							{
                                IntPtr scatterGeo = OctaneWrapper.GetPinNode(scatterGeoOutput, j);
								if (scatterGeo != IntPtr.Zero)
								{

                                    int objectCount = OctaneWrapper.GetPinCount(scatterGeo);
                                    for (int k = 0; k < objectCount; ++k)
                                    {
                                        IntPtr objectNode = OctaneWrapper.GetPinNode(scatterGeo, k);
                                        // IntPtr equality compares handle values, so a match means
                                        // the very same Octane node.
                                        if (objectNode.Equals(oldOctaneApiNode))
                                        {
                                            OctaneWrapper.SetPinNodeByPinNumber(scatterGeo, k, newOctaneApiNode);
                                            RenderManager.UpdateChangeManager(false);
                                        }
                                    }
								}
							}
						}
					}
					else
					{
                        // Any other node type on the mesh pin is treated as holding the object
                        // nodes directly in its own pins.
                        IntPtr kernelGeoOutput = scatternode;
                        if (kernelGeoOutput != IntPtr.Zero)
                        {
                            int kernelGeoOutputCount = OctaneWrapper.GetPinCount(kernelGeoOutput);
                            for (int k = 0; k < kernelGeoOutputCount; ++k)
                            {
                                if (OctaneWrapper.GetPinNode(kernelGeoOutput, k).Equals(oldOctaneApiNode))
                                {
                                    OctaneWrapper.SetPinNodeByPinNumber(kernelGeoOutput, k, newOctaneApiNode);
                                    RenderManager.UpdateChangeManager(false);
                                }
                            }
                        }
					}
				}
			}
		}

		#endregion


		/// <summary>
		/// Saves a root material tree, proxy materials included, to an XML file the user picks,
		/// starting in the Materials folder.
		/// </summary>
		public static void Export(Node node)
		{
			// make sure this node is the top node of a material node tree
			if (node.m_Parent != null || ((NodeIsAMaterial(node) == false) && ProxyManager.NodeIsAMaterial(node) == false))
			{
				System.Windows.Forms.MessageBox.Show("Cannot save nodes - node is not a material.");
				return;
			}

			string materialsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
			materialsPath += materialsFolder;

			// Created first so the dialog's InitialDirectory points to an existing folder.
			if (System.IO.Directory.Exists(materialsPath) == false)
			{
				System.IO.Directory.CreateDirectory(materialsPath);
			}

			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Filter = "Xml File|*.xml";
			saveFileDialog.Title = "Export Material";
			saveFileDialog.InitialDirectory = materialsPath;
			// The dialog result is ignored; a cancelled dialog leaves FileName empty, which the
			// check below treats as no choice.
			saveFileDialog.ShowDialog();
			if (saveFileDialog.FileName != "")
			{
				node.SaveNodeTreeToXmlFile(saveFileDialog.FileName);
			}

		}

		/// <summary>
		/// Inserts or overwrites the entry for the index's material id, then stamps the node with
		/// that same index so key and node stay paired; loading over an existing id replaces its
		/// tree in place.
		/// </summary>
		public static void AppendMaterialNode(Node newMaterialNode, ElementIndex materialElementId)
		{
			m_Materials[materialElementId.m_MaterialIndex] = newMaterialNode;
			m_Materials[materialElementId.m_MaterialIndex].m_ElementIndex = materialElementId;
		}

		/// <summary>
		/// Writes a root material tree to the Defaults folder as its cleansed pin name plus .xml,
		/// the file LoadNodesFromMaterialFile reads when no file name is given. Unlike Export, it
		/// does not accept proxy materials.
		/// </summary>
		public static void SaveMaterialAsDefault(Node node)
		{
			try
			{
				// make sure this node is the top node of a material node tree
				if (node.m_Parent != null || NodeIsAMaterial(node) == false)
				{
					System.Windows.Forms.MessageBox.Show("Cannot save nodes - node is not a material or the rendertarget.");
					return;
				}

				string materialsPath = System.Environment.GetFolderPath(
					System.Environment.SpecialFolder.LocalApplicationData);
				// Must match the string in LoadNodesFromMaterialFile character for character, or
				// defaults would be saved where they are never read.
				materialsPath += "\\OctaneRender for AutoCAD \\Defaults";

				if (System.IO.Directory.Exists(materialsPath) == false)
				{
					System.IO.Directory.CreateDirectory(materialsPath);
				}

				string fileName = materialsPath + "\\" + Node.CleanseFileName(node.m_PinName) + materialFileExtension;
				node.SaveNodeTreeToXmlFile(fileName);
			}
			catch (System.Exception ex)
			{
				// Any failure, such as an unwritable folder, is shown to the user and not
				// rethrown.
				System.Windows.Forms.MessageBox.Show("Exception saving material as default : " + ex.ToString());
			}
		}

		/// <summary>
		/// Removes the entry keyed by the index's material id; a missing key only shows a message
		/// and leaves the map unchanged.
		/// </summary>
		public static void DeleteMaterialNode(ElementIndex materialElementId)
		{
			if (m_Materials.ContainsKey(materialElementId.m_MaterialIndex) == false)
			{
				System.Windows.Forms.MessageBox.Show("Error deleting material node - null elementId.");
				return;
			}

			m_Materials.Remove(materialElementId.m_MaterialIndex);
		}
		

		/// <summary>
		/// Loads a tree from fileName, or from the Defaults file for materialName when fileName is
		/// null, and stores it in the map. Returns null and leaves the map alone when no name is
		/// given or the file yields no tree. Exceptions are shown in a message and also give null.
		/// </summary>
		public static Node LoadNodesFromMaterialFile(string materialName, ElementIndex materialId, string fileName = null)
		{
			try
			{
				Node material_node = null;
				// see if the material is in the node list - retrieve it if present
				if (materialName != null)
				{
					// Looked up before loading so that the old entry is removed only once the new
					// file has loaded.
					material_node = FindMaterialNode(materialName);
				}
				else
				{
					System.Windows.Forms.MessageBox.Show("Error in LoadNodesFromMaterialFile - no material name provided");
					return null;
				}

				// load the node from file
				string materialsFileName = "";
				if (fileName != null)
					materialsFileName = fileName;
				else
				{
					string materialsPath = System.Environment.GetFolderPath(
						System.Environment.SpecialFolder.LocalApplicationData);
					materialsPath += "\\OctaneRender for AutoCAD \\Defaults";
					// The resulting path is the Defaults folder, then the cleansed name, then
					// .xml, the same path SaveMaterialAsDefault writes.
					materialsFileName = Node.CleanseFileName(materialName);
					materialsFileName = materialsPath + "\\" + materialsFileName;
					materialsFileName += materialFileExtension;
				}

				Node new_material_node = Node.LoadNodeTreeFromXmlFile(materialsFileName);
				if (new_material_node == null)
				{
					return null;
				}

				if (materialName != null && material_node != null)
				{
					// Removes the entry under the old node's own stored index, which need not
					// equal materialId.
					DeleteMaterialNode(material_node.m_ElementIndex);
				}

				// if the material is in the OctaneApi, import that tree and delete the one just loaded from file
				IntPtr rootApiMaterialNode = new_material_node.m_OctaneApiNode;
				// A tree that carries an Octane node is discarded and rebuilt from that node, then
				// renamed and given materialId. Otherwise the file's tree is kept with the
				// ElementIndex it loaded with.
				if (rootApiMaterialNode != IntPtr.Zero)
				{
					new_material_node.DeleteThisAndAllChildNodes();
					new_material_node = Node.CreateNodesFromOctaneApiNodes(rootApiMaterialNode, materialName);
					new_material_node.m_PinName = materialName;
					new_material_node.m_ElementIndex = materialId;
				}

				// The key comes from the node's own ElementIndex, so in the branch without an
				// Octane node the entry is stored under whatever index the file supplied.
				AppendMaterialNode(new_material_node, new_material_node.m_ElementIndex);

				return new_material_node;

			}
			catch(System.Exception ex)
			{
				System.Windows.Forms.MessageBox.Show("Exception in LoadNodesFromMaterialFile : " + ex.ToString());
			}
			return null;
		}
		
		/// <summary>
		/// Returns the cached tree for the id or builds one. It loads the Defaults file when one
		/// exists for the object's name; otherwise it converts the Material, or the
		/// LayerTableRecord when the id is not a Material.
		/// </summary>
		public static Node GetMaterialNode(ElementIndex materialId)
		{
			// first check to see if the selected material is already in the material list
			if (m_Materials.ContainsKey(materialId.m_MaterialIndex) == true)
			{
				return m_Materials[materialId.m_MaterialIndex];
			}
			Node material_node = null;
			Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
			using (Transaction tr = doc.TransactionManager.StartTransaction())
			{
				string materialName = "";

				// need to attempt to retrieve a Material, and then if that fails, try to retrieve the Material's Layer
				Material material = null;
				LayerTableRecord layerTableRecord = null;
				// ObjectId.GetObject opens the object through the top transaction, here the one
				// just started.
				DBObject dbObject = materialId.m_MaterialIndex.GetObject(OpenMode.ForRead);

				material = dbObject as Material;
				if (material == null)
				{
					// When the object is not a Material, the id is expected to be a
					// LayerTableRecord.
					layerTableRecord = materialId.m_MaterialIndex.GetObject(OpenMode.ForRead) as LayerTableRecord;
					materialName = layerTableRecord.Name;
				}
				else
				{
					materialName = material.Name;
				}
				// Because the object is disposed here, the branches below must reopen it before
				// converting it.
				dbObject.Dispose();

				// check to see if a file exists with the same name, and select that material
				if (Node.DefaultFileExists(materialName))
				{
					// Returns before Commit, so the using block disposes the transaction
					// uncommitted; only reads were made through it, and the loaded tree is already
					// in the map.
					material_node = LoadNodesFromMaterialFile(materialName, materialId);
					return material_node;
				}



				// else create the material from the layer or material definition
				if (material_node == null)
				{
					// layerTableRecord is set only when the id was not a Material, so it chooses
					// the layer branch.
					if (layerTableRecord != null)
					{

						layerTableRecord = materialId.m_MaterialIndex.GetObject(OpenMode.ForRead) as LayerTableRecord;
						material_node = HostManager.ConvertMaterial(layerTableRecord);
						layerTableRecord.Dispose();
					}
					else
					{
						material = materialId.m_MaterialIndex.GetObject(OpenMode.ForRead) as Material;
						material_node = HostManager.ConvertMaterial(material);
						material.Dispose();
					}
				}

				if (material_node != null)
				{
					AppendMaterialNode(material_node, materialId);
				}
				else
				{
					// On failure null is returned and nothing is cached, so the next call tries
					// the conversion again.
					System.Windows.Forms.MessageBox.Show("Exception in GetMaterialNode - material not created");
				}

				tr.Commit();
			}
			return material_node;
		}

		/// <summary>
		/// The map keeps all its entries; only the state inside each cached tree changes.
		/// </summary>
		public static void ClearAllOctaneApiNodeReferences()
		{
			// go through the material list, nulling out the referenced apinode
			foreach (Node node in m_Materials.Values)
			{
				node.ClearAllOctaneApiNodeReferences();
			}
		}
		
		#endregion

		
		/// <summary>
		/// Must run before the tree and edit-box commands, since they read these two statics.
		/// </summary>
		public static void SetTreeView(TreeView treeView, GroupBox groupBox)
		{

			m_TreeView = treeView;
			m_NodeEditGroupBox = groupBox;
		}

		/// <summary>
		/// Shows a modal dialog pre-filled with the root tree's pin name; its result is not read
		/// here.
		/// </summary>
		public static void MenuCommand_SaveAsFavourite()
		{
			Node topNode = m_TreeView.Nodes[0].Tag as Node;
			SaveFavouriteForm saveFavouriteForm = new SaveFavouriteForm(topNode.m_PinName);
			saveFavouriteForm.ShowDialog();
		}

		/// <summary>
		/// Writes the root tree to the Favourites folder as its cleansed name plus .xml. It then
		/// refills the setup form's favourites combo box, even when nothing was written.
		/// </summary>
		public static void SaveToFavourites(string favouriteName)
		{
			Node topNode = m_TreeView.Nodes[0].Tag as Node;
			if ((topNode.m_Parent != null) || ((NodeIsAMaterial(topNode)) == false && ProxyManager.NodeIsAMaterial(topNode) == false))
			{
				System.Windows.Forms.MessageBox.Show("Cannot save nodes - node is not a material.");
				return;
			}

			string favouritesPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
			favouritesPath += favouritesFolder;

			if (System.IO.Directory.Exists(favouritesPath) == false)
			{
				System.IO.Directory.CreateDirectory(favouritesPath);
			}

			// A name that cleanses to an empty string saves nothing.
			favouriteName = Node.CleanseFileName(favouriteName);
			if (favouriteName != "")
			{
				topNode.SaveNodeTreeToXmlFile(System.IO.Path.Combine(favouritesPath, favouriteName + materialFileExtension));
			}
			HostManager.FillFavouritesComboBox(UiManager.GetSetupForm());
		}

		/// <summary>
		/// Replaces the root tree in the TreeView with the favourite named in the setup form's
		/// combo box. It updates the map, the render target pins and the edit controls.
		/// </summary>
		public static void LoadFromFavourites()
		{
			try
			{
				if (UiManager.IsSetupWindowOpen() == false)
					return;

				// This literal is the text that means no favourite has been chosen.
				if (UiManager.GetSetupForm().favouritesComboBox.Text == " Select to apply favourite to material")
					return;

				string favouritesPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
				favouritesPath += favouritesFolder;

				String favouriteName = UiManager.GetSetupForm().favouritesComboBox.Text;
				String favouriteFileName = System.IO.Path.Combine(favouritesPath, favouriteName + materialFileExtension);

				if (favouriteName != "")
				{
					if (m_TreeView.Nodes.Count == 0)
						return;
					Node node = m_TreeView.Nodes[0].Tag as Node;
					if (node == null)
						return;
					string nodeName = node.m_PinName;
					// Name, index and Octane node are captured before the old entry is deleted,
					// because the replacement needs all three.
					ElementIndex elementIndex = node.m_ElementIndex;
					IntPtr octaneApiNode = node.m_OctaneApiNode;
					Node loadedNode = Node.LoadNodeTreeFromXmlFile(favouriteFileName);
					if (loadedNode == null)
					{
						return;
					}
					// Deletion happens only after the file has loaded, so a favourite that fails
					// to load leaves the current material in place.
					DeleteMaterialNode(node.m_ElementIndex);
					IntPtr rootApiMaterialNode = loadedNode.m_OctaneApiNode;
					if (rootApiMaterialNode != IntPtr.Zero)
					{
						loadedNode.DeleteThisAndAllChildNodes();
						// Rebuilt under the old name and index, so the map key and the material's
						// identity stay the same: a favourite saved from Brick and applied to Tile
						// ends up named Tile.
						loadedNode = Node.CreateNodesFromOctaneApiNodes(rootApiMaterialNode, nodeName);
						loadedNode.m_PinName = nodeName;
						loadedNode.m_ElementIndex = elementIndex;
					}
					AppendMaterialNode(loadedNode, loadedNode.m_ElementIndex);
					// Repoints the render target pins from the replaced tree's Octane node to the
					// new one.
					ReplaceOctaneApiNode(octaneApiNode, loadedNode.m_OctaneApiNode);


					loadedNode.FillTreeView(m_TreeView);
					Node.ClearNodeEditControls(m_NodeEditGroupBox);

					// The root is reselected and its Node re-read so the edit controls match what
					// FillTreeView put in the view.
					m_TreeView.SelectedNode = m_TreeView.Nodes[0];
					loadedNode = m_TreeView.Nodes[0].Tag as Node;
					loadedNode.CreateNodeEditControls(m_NodeEditGroupBox);

					RenderManager.UpdateChangeManager(false);
				}
			}
			catch (System.Exception ex)
			{
				System.Windows.Forms.MessageBox.Show("Exception in LoadFromFavourites : " + ex.ToString());
			}

		}

		/// <summary>
		/// SaveMaterialAsDefault rejects trees that have a parent or are not in the map.
		/// </summary>
		public static void MenuCommand_SaveToDefault()
		{
			Node node = m_TreeView.Nodes[0].Tag as Node;

			SaveMaterialAsDefault(node);
		}

		/// <summary>
		/// Reloads the root tree from its Defaults file over the current entry; if nothing loads,
		/// the view and the map stay as they were.
		/// </summary>
		public static void MenuCommand_LoadFromDefault()
		{
			Node node = m_TreeView.Nodes[0].Tag as Node;
			IntPtr octaneApiNode = node.m_OctaneApiNode;
			string nodeName = node.m_PinName;
			ElementIndex elementIndex = node.m_ElementIndex;

			Node loadedNode = LoadNodesFromMaterialFile(nodeName, elementIndex);
			if (loadedNode == null)
				return;

			ReplaceOctaneApiNode(octaneApiNode, loadedNode.m_OctaneApiNode);


			loadedNode.FillTreeView(m_TreeView);
			Node.ClearNodeEditControls(m_NodeEditGroupBox);

			m_TreeView.SelectedNode = m_TreeView.Nodes[0];
			node = m_TreeView.Nodes[0].Tag as Node;
			loadedNode.CreateNodeEditControls(m_NodeEditGroupBox);

			RenderManager.UpdateChangeManager(false);
		}

		public static void MenuCommand_ReconvertMaterial()
		{
			Node node = m_TreeView.Nodes[0].Tag as Node;
			IntPtr octaneApiNode = node.m_OctaneApiNode;
			string nodeName = node.m_PinName;
			ElementIndex elementIndex = node.m_ElementIndex;

			// The entry is removed before conversion, so if conversion fails the map lacks this
			// material until GetMaterialNode builds it again.
			DeleteMaterialNode(elementIndex);
			
			Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
			using (Transaction tr = doc.TransactionManager.StartTransaction())
			{
				// need to attempt to retrieve a Material, and then if that fails, try to retrieve the Material's LayerTableRecord
				Node loadedNode = null;
				// Using as yields null for a layer id instead of throwing, which selects the layer
				// branch.
				Material material = tr.GetObject(elementIndex.m_MaterialIndex, OpenMode.ForRead) as Material;
				if (material == null)
				{
					LayerTableRecord layerTableRecord = elementIndex.m_MaterialIndex.GetObject(OpenMode.ForRead) as LayerTableRecord;
					loadedNode = HostManager.ConvertMaterial(layerTableRecord);
					layerTableRecord.Dispose();
				}
				else
				{
					loadedNode  = HostManager.ConvertMaterial(material);
					material.Dispose();
				}

				if (loadedNode != null)
				{
					AppendMaterialNode(loadedNode, elementIndex);
					ReplaceOctaneApiNode(octaneApiNode, loadedNode.m_OctaneApiNode);
					loadedNode.FillTreeView(m_TreeView);
					Node.ClearNodeEditControls(m_NodeEditGroupBox);

					m_TreeView.SelectedNode = m_TreeView.Nodes[0];
					node = m_TreeView.Nodes[0].Tag as Node;
					loadedNode.CreateNodeEditControls(m_NodeEditGroupBox);

					RenderManager.UpdateChangeManager(false);
				}
				else
				{
					System.Windows.Forms.MessageBox.Show("Error re-converting material.  Restart the plugin");
				}

			
				tr.Commit();
			}

		}

		/// <summary>
		/// Shows a warning only; nothing is read or changed.
		/// </summary>
		public static void MenuCommand_LoadFromLiveDB()
		{
			System.Windows.Forms.MessageBox.Show("The LiveDb is not available in the demo version of the plugin", "Warning");
		}

		/// <summary>
		/// Export applies its own root and material checks.
		/// </summary>
		public static void MenuCommand_Export()
		{
			Node node = m_TreeView.Nodes[0].Tag as Node;

			Export(node);
		}
		/// <summary>
		/// Imports an XML material file over the root tree. Proxy elements go through ProxyManager;
		/// all others go through LoadNodesFromMaterialFile with the chosen file.
		/// </summary>
		public static void MenuCommand_Import()
		{
			string materialsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
			materialsPath += materialsFolder;

			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Filter = "Xml File|*.xml";
			openFileDialog.Title = "Import Material";
			openFileDialog.InitialDirectory = materialsPath;

			// Created before ShowDialog so the dialog opens in an existing folder.
			if (System.IO.Directory.Exists(materialsPath) == false)
			{
				System.IO.Directory.CreateDirectory(materialsPath);
			}

			openFileDialog.ShowDialog();
			if (openFileDialog.FileName != "")
			{
				Node node = m_TreeView.Nodes[0].Tag as Node;
				IntPtr octaneApiNode = node.m_OctaneApiNode;
				string nodeName = node.m_PinName;

				Node loadedNode = null;
				// Decided by ProxyManager's own state, not by the root node.
				if (ProxyManager.ElementIsAProxy())
				{
					loadedNode = ProxyManager.LoadNodesFromMaterialFile(nodeName, openFileDialog.FileName);
					ProxyManager.ReplaceOctaneApiNode(nodeName, loadedNode);
				}
				else
				{
					ElementIndex elementIndex = node.m_ElementIndex;

					// load the new file over the node
					loadedNode = LoadNodesFromMaterialFile(nodeName, elementIndex, openFileDialog.FileName);
					// A file that does not load leaves the view and the map unchanged.
					if (loadedNode == null)
						return;
					// replace the node tags
					ReplaceOctaneApiNode(octaneApiNode, loadedNode.m_OctaneApiNode);
				}
				loadedNode.FillTreeView(m_TreeView);
				Node.ClearNodeEditControls(m_NodeEditGroupBox);

				m_TreeView.SelectedNode = m_TreeView.Nodes[0];
				node = m_TreeView.Nodes[0].Tag as Node;
				loadedNode.CreateNodeEditControls(m_NodeEditGroupBox);

				RenderManager.UpdateChangeManager(false);
			}
		}

		/// <summary>
		/// Copies the node selected in the tree, which need not be the root.
		/// </summary>
		public static void MenuCommand_Copy()
		{
			Node selectedNode = m_TreeView.SelectedNode.Tag as Node;
			Node.SetClipboardNode(selectedNode);
		}

		/// <summary>
		/// Pastes into the selected node, then rebuilds the edit controls so they show the pasted
		/// values.
		/// </summary>
		public static void MenuCommand_Paste()
		{
			Node selectedNode = m_TreeView.SelectedNode.Tag as Node;
			selectedNode.PasteFromClipboard();

			Node.ClearNodeEditControls(m_NodeEditGroupBox);
			selectedNode.CreateNodeEditControls(m_NodeEditGroupBox);
		}

		/// <summary>
		/// Each tree goes through SaveMaterialAsDefault, so any entry with a parent shows its own
		/// message and is skipped.
		/// </summary>
		public static void MenuCommand_SaveAllMaterialsToDefault()
		{
			foreach (Node node in m_Materials.Values)
			{
				SaveMaterialAsDefault(node);
			}
		}

		/// <summary>
		/// Loads a material from an ORBX file through Octane and makes it the root tree, for proxy
		/// and non-proxy elements alike; fromLocalDb only changes the folder the dialog opens in.
		/// </summary>
		public static void MenuCommand_LoadMaterialFromORBX(bool fromLocalDb = false)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Filter = "ORBX|*.orbx";
			openFileDialog.Title = "Import Material from ORBX";

			if (fromLocalDb)
			{
				// Uses roaming ApplicationData, unlike the LocalApplicationData used for the XML
				// folders.
				string localDbPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				localDbPath += "\\OctaneRender\\localDb";
				openFileDialog.InitialDirectory = localDbPath;
			}

			openFileDialog.ShowDialog();
			if (openFileDialog.FileName != "")
			{
				// IntPtr.Zero here leads to the error message below instead of any change to the
				// map.
				IntPtr loadedMaterial = OctaneWrapper.LoadMaterialFromOCS(openFileDialog.FileName);
				if (loadedMaterial != IntPtr.Zero)
				{
					Node node = m_TreeView.Nodes[0].Tag as Node;
					IntPtr octaneApiNode = node.m_OctaneApiNode;
					string nodeName = node.m_PinName;

					Node loadedNode = null;
					if (ProxyManager.ElementIsAProxy())
					{
						ProxyManager.DeleteMaterialNode(nodeName);
						loadedNode = Node.CreateNodesFromOctaneApiNodes(loadedMaterial, nodeName);
						ProxyManager.AppendMaterialNode(loadedNode, nodeName);

						loadedNode.CreateOctaneApiNodesForAllPins();
						ReplaceOctaneApiNode(octaneApiNode, loadedNode.m_OctaneApiNode);
					}
					else
					{
						ElementIndex elementIndex = node.m_ElementIndex;
						DeleteMaterialNode(elementIndex);
						// Built under the old name and stored under the old index, so the material
						// keeps its place in the map.
						loadedNode = Node.CreateNodesFromOctaneApiNodes(loadedMaterial, nodeName);
						AppendMaterialNode(loadedNode, elementIndex);

						loadedNode.CreateOctaneApiNodesForAllPins();
						ReplaceOctaneApiNode(octaneApiNode, loadedNode.m_OctaneApiNode);
					}

					loadedNode.AdjustTextureScale();

					loadedNode.FillTreeView(m_TreeView);
					Node.ClearNodeEditControls(m_NodeEditGroupBox);

					m_TreeView.SelectedNode = m_TreeView.Nodes[0];
					node = m_TreeView.Nodes[0].Tag as Node;
					loadedNode.CreateNodeEditControls(m_NodeEditGroupBox);

					RenderManager.UpdateChangeManager(false);
				}
				else
				{
					System.Windows.Forms.MessageBox.Show("Error loading OCS/ORBX.  Either zero, or multiple disconnected material nodes were found.", "Error");
				}
			}
		}

		public static void MenuCommand_ExportMaterialToORBX()
		{
			System.Windows.Forms.MessageBox.Show("Export to ORBX is not available in the demo version of the plugin", "Error");
		}
	}
}
