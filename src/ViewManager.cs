/*
 * Holds one rendertarget node tree per view in a dictionary keyed by view index, plus a single
 * default scene rendertarget, and carries out the setup tree's menu commands that load, import,
 * export, copy, paste, save and delete those trees. The default rendertarget is resolved lazily:
 * the cached node first, then the defaults XML file, then a freshly built Octane graph with preset
 * pin values. Commands that replace the current rendertarget follow a fixed order: store the
 * current rendertarget's "mesh" pin node, load or build the new tree, make it current, rebuild the
 * tree view, reattach the stored mesh node, delete the old rendertarget and update the change
 * manager. The menu commands read m_TreeView.Nodes[0], so SetTreeView must have been called first.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

using System.Windows.Forms;


namespace Cysarel.OctaneRender.AutoCADPlugin
{
    public class ViewManager : ViewElementManager
    {
        public const Environment.SpecialFolder viewsPath = Environment.SpecialFolder.LocalApplicationData;
        /// <summary>
        /// Appended directly to the LocalApplicationData folder path, so it needs its leading
        /// backslash as the separator.
        /// </summary>
        public const string viewsFolder = "\\OctaneRender for AutoCAD\\Views";
        /// <summary>
        /// Used here only when building the default rendertarget file name.
        /// </summary>
        public const string viewFileExtension = ".xml";

        /// <summary>
        /// Cached default rendertarget; it stays null until GetDefaultSceneRenderTargetNode or a
        /// default load through LoadNodesFromViewFile sets it, and ClearAllViews resets it.
        /// </summary>
        public static Node m_DefaultRenderTargetNode = null;

        private static TreeView m_TreeView = null;
        private static GroupBox m_NodeEditGroupBox = null;
        /// <summary>
        /// Carries the mesh pin node from StoreGeometrygroupApiNode to RestoreGeometrygroupApiNode
        /// within one command; IntPtr.Zero means there is nothing to reattach.
        /// </summary>
        private static IntPtr m_GeometrygroupApiNode = IntPtr.Zero;
        /// <summary>
        /// Resets the view dictionary and forgets the cached default; the node trees themselves are
        /// not deleted here.
        /// </summary>
        static public void ClearAllViews()
        {
            CreateViewDictionary();
            m_DefaultRenderTargetNode = null;
        }

        /// <summary>
        /// Only m_ViewIndex is used as the key, so two element indices with the same view index
        /// resolve to the same node.
        /// </summary>
        static public Node GetViewNode(ElementIndex elementId) // return null if no rendertarget exists for this view.
        {
            var viewIndex = elementId.m_ViewIndex;
            if (m_Views.ContainsKey(viewIndex))
            {
                return m_Views[viewIndex];
            }
            return null;
        }
        /// <summary>
        /// Tries three sources in turn. A cached node that has lost its API node gets API nodes
        /// recreated for all pins before it is returned.
        /// </summary>
        static public Node GetDefaultSceneRenderTargetNode()
        {
            if (m_DefaultRenderTargetNode != null)
            {
                if (m_DefaultRenderTargetNode.m_OctaneApiNode == System.IntPtr.Zero)
                {
                    m_DefaultRenderTargetNode.CreateOctaneApiNodesForAllPins();
                }
                return m_DefaultRenderTargetNode;
            }
            var projectBrowserElement = HostManager.GetProjectBrowserElement();

            // LoadNodesFromViewFile with a null view name reads the defaults file, and on success
            // it also sets the cached default and makes it the current render target; if it
            // returns null, the code falls through and builds a fresh graph.
            if (Node.DefaultFileExists("rendertarget"))
            {
                m_DefaultRenderTargetNode = LoadNodesFromViewFile(null, null, null);
                if (m_DefaultRenderTargetNode != null)
                {
                    m_DefaultRenderTargetNode.m_ElementIndex = projectBrowserElement;
                    return m_DefaultRenderTargetNode;
                }
            }

            // Last resort: a new Octane graph is built and wrapped in a Node tree named "default
            // rendertarget".
            IntPtr rendertargetApiNode = CreateDefaultRendertargetApiNode();

            m_DefaultRenderTargetNode = Node.CreateNodesFromOctaneApiNodes(rendertargetApiNode, "default rendertarget", null);
            // On failure the message is shown and null is returned, so callers can receive null
            // here.
            if (m_DefaultRenderTargetNode == null) MessageBox.Show("Exception in GetDefaultSceneRenderTargetNode - no rendertarget found");
            else m_DefaultRenderTargetNode.m_ElementIndex = projectBrowserElement;

            return m_DefaultRenderTargetNode;
        }
        /// <summary>
        /// ContainsValue is a linear scan over every registered view node; the default rendertarget
        /// counts as a view too.
        /// </summary>
        static public bool NodeIsAView(Node node)
        {
            if (m_Views.ContainsValue(node)) return true;
            if (node == m_DefaultRenderTargetNode) return true;
            return false;
        }
        /// <summary>
        /// Returns the cached default's API node when there is one, so repeated calls do not build
        /// a second graph. Otherwise it creates a render target and a daylight environment and
        /// writes preset values into the pins.
        /// </summary>
        static public IntPtr CreateDefaultRendertargetApiNode()
        {
            if((m_DefaultRenderTargetNode != null) && (m_DefaultRenderTargetNode.m_OctaneApiNode != IntPtr.Zero)) return m_DefaultRenderTargetNode.m_OctaneApiNode;

            //                                           label = Render target
            IntPtr newRendertargetApiNode = OctaneWrapper.CreateNode((int)OctaneNodeType.NODETYPE_RENDER_TARGET);

            //                                          label = Environment
            IntPtr environmentApiNode = OctaneWrapper.CreateNode((int)OctaneNodeType.NODETYPE_DAYLIGHTENVIRONMENT);

            // Each Int3 and Float4 setter below writes only the first component, with the rest
            // zero, for example Float4(50, 0, 0, 0) for the field of view.
            var modelApiNode = OctaneWrapper.GetPinNodeByName(environmentApiNode, "model");
            OctaneWrapper.SetInt3Param(modelApiNode, 0, new Int3(1, 0, 0));
            // The environment is the only child created here; camera, imager and kernel are
            // fetched from pins that the new render target node already exposes.
            OctaneWrapper.SetPinNodeByPinName(newRendertargetApiNode, "environment", environmentApiNode);

            var cameraApiNode = OctaneWrapper.GetPinNodeByName(newRendertargetApiNode, "camera");
            var fovApiNode = OctaneWrapper.GetPinNodeByName(cameraApiNode, "fov");
            OctaneWrapper.SetFloat4Param(fovApiNode, 0, new Float4(50.0f, 0.0f, 0.0f, 0.0f));
            var nearClippDepthApiNode = OctaneWrapper.GetPinNodeByName(cameraApiNode, "nearClipDepth");
            OctaneWrapper.SetFloat4Param(nearClippDepthApiNode, 0, new Float4(0.001f, 0.0f, 0.0f, 0.0f));

            var imagerApiNode = OctaneWrapper.GetPinNodeByName(newRendertargetApiNode, "imager");
            var hotpixelRemovelApiNode = OctaneWrapper.GetPinNodeByName(imagerApiNode, "hotpixel_removal");
            OctaneWrapper.SetFloat4Param(hotpixelRemovelApiNode, 0, new Float4(0.0f, 0.0f, 0.0f, 0.0f));

            var kernelApiNode = OctaneWrapper.GetPinNodeByName(newRendertargetApiNode, "kernel");
            var kernelRayEpsilonApiNode = OctaneWrapper.GetPinNodeByName(kernelApiNode, "rayepsilon");
            OctaneWrapper.SetFloat4Param(kernelRayEpsilonApiNode, 0, new Float4(0.001f, 0.0f, 0.0f, 0.0f));

            return newRendertargetApiNode;
        }
        /// <summary>
        /// Matches on m_PinName and returns the first match in dictionary order, or null when no
        /// view has that name.
        /// </summary>
        static Node FindViewNode(string viewName)
        {
            foreach (Node node in m_Views.Values)
            {
                if (node.m_PinName == viewName)
                {
                    return node;
                }
            }
            return null;
        }
        /// <summary>
        /// Only a root node that is a registered view or the default rendertarget can be exported.
        /// The views folder is created first so the dialog can open in it.
        /// </summary>
        static public void Export(Node node)
        {
            if (node.m_Parent != null || !NodeIsAView(node))
            {
                System.Windows.Forms.MessageBox.Show("Cannot save nodes - node is not a view or the default rendertarget.");
                return;
            }

            string localApplicationpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            localApplicationpath += viewsFolder;
            if (!System.IO.Directory.Exists(localApplicationpath)) System.IO.Directory.CreateDirectory(localApplicationpath);

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Xml File|*.xml";
            dlg.Title = "Export View";
            dlg.InitialDirectory = localApplicationpath;
            dlg.ShowDialog();

            // A cancelled dialog leaves FileName empty, so nothing is written.
            if (dlg.FileName != "")
            {
                node.SaveNodeTreeToXmlFile(dlg.FileName);
            }
        }

        /// <summary>
        /// The indexer overwrites any node already stored for the same view index without deleting
        /// it. The node's element index is set so that later lookups through node.m_ElementIndex
        /// find this entry.
        /// </summary>
        static public void AppendViewNode(Node newViewNode, ElementIndex viewElementId)
        {
            m_Views[viewElementId.m_ViewIndex] = newViewNode;
            m_Views[viewElementId.m_ViewIndex].m_ElementIndex = viewElementId;
        }


        /// <summary>
        /// A null viewName means the default rendertarget; a null fileName means the defaults file.
        /// The XML is loaded first, so a failed load returns null before any existing node is
        /// touched. After that, the old entry is dropped, the Node tree is rebuilt from the loaded
        /// API node under the right name and element index, and the result is either made the
        /// current, cached default or registered as a view. Any exception is shown and yields null.
        /// </summary>
        static public Node LoadNodesFromViewFile(string viewName, ElementIndex viewId, string fileName = null) // null file name loads the default rendertarget file "rendertarget"
        {
            try
            {
                Node viewNode = null;
                if (viewName != null)
                {
                    viewNode = FindViewNode(viewName);
                }

                string filepath = "";
                if (fileName != null)
                {
                    filepath = fileName;
                }
                else // load the default rendertarget file.
                {
                    var localApplicationpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                    localApplicationpath += "\\OctaneRender for AutoCAD \\Defaults";

                    filepath = localApplicationpath + "\\rendertarget.xml";
                }

                Node loadedNode = Node.LoadNodeTreeFromXmlFile(filepath);
                if (loadedNode == null)
                {
                    // Both the cached default and the registered views are still intact when this
                    // path returns.
                    MessageBox.Show("Error loading XML file " + filepath + ". Pls delete this file and restart AutoCAD");
                    return null;
                }

                if (viewName != null)
                {
                    // Only the dictionary entry is removed; if no view with this name exists,
                    // AppendViewNode below still overwrites any entry stored under the same index.
                    if (viewNode != null) DeleteViewNode(viewNode.m_ElementIndex);
                }
                else
                {
                    if (m_DefaultRenderTargetNode != null)
                    {
                        // The old default tree is deleted outright, unlike a view, whose old tree
                        // is only unregistered.
                        m_DefaultRenderTargetNode.DeleteThisAndAllChildNodes();
                        m_DefaultRenderTargetNode = null;
                    }
                }

                IntPtr newApiNode = loadedNode.m_OctaneApiNode;
                // When the loaded tree has no API node, it is kept as loaded, with whatever pin
                // name and element index came from the file.
                if (newApiNode != IntPtr.Zero)
                {
                    // The API node pointer was captured above, so the tree is rebuilt from it
                    // after the loaded Node objects are discarded.
                    loadedNode.DeleteThisAndAllChildNodes(); // delete all first, to avoid memleak.

                    if (viewName == null)
                    {
                        loadedNode = Node.CreateNodesFromOctaneApiNodes(newApiNode, "rendertarget", null);
                        loadedNode.m_PinName = "default rendertarget";
                        loadedNode.m_ElementIndex = HostManager.GetProjectBrowserElement();
                    }
                    else
                    {
                        loadedNode = Node.CreateNodesFromOctaneApiNodes(newApiNode, viewName, null);
                        loadedNode.m_PinName = viewName;
                        loadedNode.m_ElementIndex = viewId;
                    }
                }

                if (viewName == null)
                {
                    RenderManager.SetCurrentRenderTarget(loadedNode);
                    m_DefaultRenderTargetNode = loadedNode;
                }
                else
                {
                    AppendViewNode(loadedNode, loadedNode.m_ElementIndex);
                }
                return loadedNode;
            }
            catch(System.Exception e)
            {
                MessageBox.Show("Exception in LoadNodesFromMaterialFile : " + e.ToString());
            }
            return null;
        }


        /// <summary>
        /// Uses the same guard as Export, then writes rendertarget.xml into the same Defaults
        /// folder string that LoadNodesFromViewFile reads when given no file name, creating the
        /// folder if it is missing.
        /// </summary>
        static public void SaveRendertargetAsDefault(Node node)
        {
            try
            {
                if (node.m_Parent != null || !NodeIsAView(node))
                {
                    MessageBox.Show("Cannot save nodes - node is not a material or the rendertarget.");
                    return;
                }
                var localApplicationpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                localApplicationpath += "\\OctaneRender for AutoCAD \\Defaults";
                if (!System.IO.Directory.Exists(localApplicationpath)) System.IO.Directory.CreateDirectory(localApplicationpath);

                string filepath = localApplicationpath + "\\" + "rendertarget" + viewFileExtension;
                node.SaveNodeTreeToXmlFile(filepath);
            }
            catch (System.Exception e)
            {
                MessageBox.Show("Exception saving rendertarget as default : " + e.ToString());
            }
        }

        /// <summary>
        /// Removes only the dictionary entry; the node tree and its Octane nodes are left to the
        /// caller.
        /// </summary>
        static public void DeleteViewNode(ElementIndex viewElementId)
        {
            if (!m_Views.ContainsKey(viewElementId.m_ViewIndex))
            {
                MessageBox.Show("Error deleting material node - null elementId.");
                return;
            }
            m_Views.Remove(viewElementId.m_ViewIndex);
        }

        /// <summary>
        /// Runs on every registered view and on the default, if one exists.
        /// </summary>
        static public void ClearAllOctaneApiNodeReferences()
        {
            foreach (var node in m_Views.Values)
            {
                node.ClearAllOctaneApiNodeReferences();
            }

            if (m_DefaultRenderTargetNode != null) m_DefaultRenderTargetNode.ClearAllOctaneApiNodeReferences(); 
        }
        // Ui stuff
        static public void SetTreeView(TreeView treeView, GroupBox groupBox)
        {
            m_TreeView = treeView;
            m_NodeEditGroupBox = groupBox;
        }
        /// <summary>
        /// Does nothing unless the setup window is open. Otherwise it refills the tree from the
        /// current render target, selects the root item and rebuilds the edit controls for the
        /// root.
        /// </summary>
        static public void RecreateTree()
        {
            if (UiManager.IsSetupWindowOpen())
            {
                RenderManager.GetCurrentRenderTargetNode().FillTreeView(m_TreeView);
                Node.ClearNodeEditControls(m_NodeEditGroupBox);
                m_TreeView.SelectedNode = m_TreeView.Nodes[0];
                RenderManager.GetCurrentRenderTargetNode().CreateNodeEditControls(m_NodeEditGroupBox);
            }
        }

        static public void MenuCommand_SaveToDefault()
        {
            var node = m_TreeView.Nodes[0].Tag as Node;
            SaveRendertargetAsDefault(node);
        }
        /// <summary>
        /// The reset comes first so that a pointer left by an earlier command is never reattached.
        /// A value is stored only when a viewport is open and the current rendertarget has an API
        /// node.
        /// </summary>
        static private void StoreGeometrygroupApiNode()
        {
            m_GeometrygroupApiNode = IntPtr.Zero; // give it a default zero value in case no geometry node is found.
            if (UiManager.IsViewportOpen() && RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode != IntPtr.Zero)
            {
                m_GeometrygroupApiNode = OctaneWrapper.GetPinNodeByName(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode, "mesh");
            }
        }
        static private void RestoreGeometrygroupApiNode()
        {
            // we need to restore the graph and set the new geomteryapi node in all nodes. Otherwise if we have a viewport opened it will crash when calling any triangle methods because the
            // new rendertarget has no geometry at all.

            if (UiManager.IsViewportOpen() && m_GeometrygroupApiNode != IntPtr.Zero)
            {
                OctaneWrapper.SetPinNodeByPinName(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode, "mesh", m_GeometrygroupApiNode);
                // With the resolution unlocked, SetResolutionAndCameraPins is called; when it is
                // locked, only the camera monitor and the resolution node's tree label are
                // refreshed. AdjustResolutionAfterLoadNewRendertarget makes the same choice.
                if (!UiManager.IsResolutionLocked())
                {
                    RenderManager.SetResolutionAndCameraPins();
                }
                else
                {
                    RenderManager.UpdateCameraMonitor();
                    Node resolutionNode = RenderManager.GetCurrentRenderTargetNode().GetChildNode("resolution");
                    resolutionNode.SetTreeItemText();
                }
                // Runs only inside the branch, so without an open viewport or a stored mesh node
                // the Octane render target is not set here.
                OctaneWrapper.SetRenderTargetNode(RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode);
            }

        }


        /// <summary>
        /// Reloads the defaults file into whatever the root shows. For example, a root named "Top"
        /// calls LoadNodesFromViewFile("Top", id) with no file name, so rendertarget.xml is read
        /// and registered for that view. The old rendertarget is captured before the swap and
        /// deleted only after the mesh node is reattached.
        /// </summary>
        static public void MenuCommand_LoadFromDefault()
        {
            StoreGeometrygroupApiNode();

            var oldRendertarget = RenderManager.GetCurrentRenderTargetNode();
            var node = m_TreeView.Nodes[0].Tag as Node;
            var viewName = node.m_PinName;
            // This comparison is case-sensitive, unlike the one in MenuCommand_Import.
            if (viewName == "default rendertarget") viewName = null;
            var viewId = node.m_ElementIndex;
            var loadedNode = LoadNodesFromViewFile(viewName, viewId);
            // On failure, the current rendertarget stays in place and the stored mesh pointer is
            // simply not used.
            if (loadedNode == null) return;
            RenderManager.SetCurrentRenderTarget(loadedNode);
            
            RecreateTree();

            RestoreGeometrygroupApiNode();

            RenderManager.DeleteOldRendertarget(oldRendertarget);
            RenderManager.UpdateChangeManager(false);

        }

        static public void MenuCommand_Export()
        {
            Node node = m_TreeView.Nodes[0].Tag as Node;
            Export(node);
        }

        /// <summary>
        /// Works the same way as MenuCommand_LoadFromDefault, but with a user-chosen file. The
        /// loaded tree is also flagged as changed before the tree view is rebuilt.
        /// </summary>
        static public void MenuCommand_Import()
        {
            StoreGeometrygroupApiNode();

            var oldRendertarget = RenderManager.GetCurrentRenderTargetNode();

            var localApplicationpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            localApplicationpath += viewsFolder;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Xml File|*.xml";
            dlg.Title = "Import Rendertarget";
            dlg.InitialDirectory = localApplicationpath;
            if (!System.IO.Directory.Exists(localApplicationpath)) System.IO.Directory.CreateDirectory(localApplicationpath);
            dlg.ShowDialog();

            if (dlg.FileName != "")
            {
                Node node = m_TreeView.Nodes[0].Tag as Node;
                var viewName = node.m_PinName;
                // Lower-casing lets "Default Rendertarget" map to null as well, which loads into
                // the default slot.
                if (viewName.ToLower() == "default rendertarget") viewName = null;
                var viewId = node.m_ElementIndex;
                var loadedNode = LoadNodesFromViewFile(viewName, viewId, dlg.FileName);
                if (loadedNode == null) return;
                RenderManager.SetCurrentRenderTarget(loadedNode);

                loadedNode.SetChangedFlag();
                RecreateTree();

                RestoreGeometrygroupApiNode();

                RenderManager.DeleteOldRendertarget(oldRendertarget);
                RenderManager.UpdateChangeManager(false);
            }
        }
        /// <summary>
        /// Puts the selected tree item's node, not only the root, on the clipboard.
        /// </summary>
        static public void MenuCommand_Copy()
        {
            var node = m_TreeView.SelectedNode.Tag as Node;
            Node.SetClipboardNode(node);
        }
        static public void MenuCommand_Paste()
        {
            StoreGeometrygroupApiNode();
            var node = m_TreeView.SelectedNode.Tag as Node;
            // Evaluated before RecreateTree replaces the tree items, because the selected item is
            // compared by reference with the root item.
            var pastedOnRoot = m_TreeView.SelectedNode == m_TreeView.Nodes[0];
            node.PasteFromClipboard();

            node.SetChangedFlag();
            RecreateTree();
            // The mesh node is reattached only when the paste target was the root rendertarget.
            if(pastedOnRoot)
            {
                RestoreGeometrygroupApiNode();
            }

            RenderManager.UpdateChangeManager(false);
        }

        /// <summary>
        /// Copies the tree shown at the root into a new rendertarget registered for the active 3D
        /// view. The tree is flattened into a serializer list, a new rendertarget node is built and
        /// stripped of its children, and entry 0 supplies the root's values while the later entries
        /// are recreated as children.
        /// </summary>
        static public void MenuCommand_SaveToView()
        {
            StoreGeometrygroupApiNode();

            var viewId = HostManager.GetActive3dView();
            var node = m_TreeView.Nodes[0].Tag as Node;

            // Without a root node or an active 3D view, the command does nothing apart from
            // storing the mesh pointer.
            if (node != null && viewId != null)
            {
                // The check uses the shown root's element index, not viewId.
                if (ViewManager.GetViewNode(node.m_ElementIndex) != null)
                {
                    MessageBox.Show("Error: View already has a rendertarget");
                    return;
                }

                Node.NodeSerializerArrayContainer arrayContainer = new Node.NodeSerializerArrayContainer();
                // AssignNodeReferences runs before CreateNodeSerializerArray; entry 0 of the
                // resulting list is read back below as the root's values.
                node.AssignNodeReferences();
                arrayContainer.NodeSerializerList = new List<NodeSerializer>();
                node.CreateNodeSerializerArray(arrayContainer);

        
                var rendertargetApiNode = ViewManager.CreateDefaultRendertargetApiNode();

                var pinNameString = "view rendertarget";
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                Database db = doc.Database;
                Editor ed = doc.Editor;

                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    ed.GetCurrentView();

                    // Read-only pass that writes each view table record name to the command line;
                    // the transaction is committed after it.
                    var vt = tr.GetObject(db.ViewTableId, OpenMode.ForRead) as ViewTable;
                    foreach (var item in vt)
                    {
                        var viewTableRecord = tr.GetObject(item, OpenMode.ForRead) as ViewTableRecord;
                        ed.WriteMessage(viewTableRecord.Name + "\n");
                    }

                    tr.Commit();
                }

                var newViewNode = Node.CreateNodesFromOctaneApiNodes(rendertargetApiNode, pinNameString, null);
                newViewNode.DeleteAllChildNodes();

                newViewNode.ClearNodeReferences();

                // now fill up the created node with all the children.
            {
                    // The new root takes its type, values and reference number from entry 0, but
                    // it keeps the fixed "view rendertarget" pin name.
                    int nodeType = Node.GetNodeTypeIntFromNodeTypeString(arrayContainer.NodeSerializerList[0].NodeType);
                
                    newViewNode.m_OctaneApiNodeType = (OctaneNodeType)nodeType;
                    newViewNode.m_NodeValueFloat4 = arrayContainer.NodeSerializerList[0].NodeValueFloat4;
                    newViewNode.m_NodeValueInt3 = arrayContainer.NodeSerializerList[0].NodeValueInt3;
                    newViewNode.m_NodeValueString = arrayContainer.NodeSerializerList[0].NodeValueString;
                    newViewNode.m_NodeReferenceNumber = arrayContainer.NodeSerializerList[0].NodeReferenceNumber;
                    newViewNode.m_PinName = pinNameString;

                    newViewNode.CreateOctaneApiNode();
                newViewNode.SetOctaneApiNodeValue();
                {
                        // Starts at 1 because entry 0 was already applied to the root; each later
                        // entry is recreated under newViewNode.
                        for (int i = 1; i < arrayContainer.NodeSerializerList.Count; i++)
                        {
                            NodeSerializer s = arrayContainer.NodeSerializerList[i];
                            Node.CreateNodeFromNodeSerializerArray(newViewNode, s);
                        }

                        // Registered under the active view's element index, which is fetched again
                        // here.
                        ViewManager.AppendViewNode(newViewNode, HostManager.GetActive3dView());
                        RenderManager.SetCurrentRenderTarget(newViewNode);

                        RecreateTree();
                        RestoreGeometrygroupApiNode();
                        RenderManager.UpdateChangeManager(false);
                    }
                }
            }
        }

        /// <summary>
        /// Unregisters the view shown at the root and falls back to the default rendertarget, which
        /// is built on demand. The removed view's tree is not deleted here.
        /// </summary>
        static public void MenuCommand_DeleteFromView()
        {
            StoreGeometrygroupApiNode();

            var viewId = HostManager.GetActive3dView();
            var node = m_TreeView.Nodes[0].Tag as Node;

            if (node != null && viewId != null)
            {
                if (ViewManager.GetViewNode(node.m_ElementIndex) == null)
                {
                    MessageBox.Show("Error: View has no rendertarget");
                    return;
                }

                ViewManager.DeleteViewNode(node.m_ElementIndex);
                Node renderTargetNode = ViewManager.GetDefaultSceneRenderTargetNode();
                RenderManager.SetCurrentRenderTarget(renderTargetNode);
                RecreateTree();
                RestoreGeometrygroupApiNode();

                RenderManager.UpdateChangeManager(false);
            }
        }

        /// <summary>
        /// Makes the same resolution-lock choice as RestoreGeometrygroupApiNode, but it neither
        /// reattaches a mesh node nor sets the Octane render target.
        /// </summary>
        static public void AdjustResolutionAfterLoadNewRendertarget()
        {
            if (!UiManager.IsResolutionLocked())
            {
                RenderManager.SetResolutionAndCameraPins();
            }    
            else
            {
                RenderManager.UpdateCameraMonitor();
                Node resolutionNode = RenderManager.GetCurrentRenderTargetNode().GetChildNode("resolution");
                resolutionNode.SetTreeItemText();
            }
            RenderManager.UpdateChangeManager(false);
        }


    }
}
