// The OctaneRender palette: render settings tree, materials, devices and status, built in code.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    /// <summary>
    /// RenderManager and ProxyManager use its public members directly: the status text, the Cancel
    /// Load button and the material tree's root item.
    /// </summary>
    public class SetupForm : UserControl
    {
        public ComboBox sceneMaterialsComboBox;
        public ComboBox selectionMaterialsComboBox;
        public ComboBox favouritesComboBox;
        public CheckBox resolutionLockCheckBox;
        /// <summary>
        /// Empty until PopulateCudaDevices runs; entry i of both arrays belongs to device i.
        /// </summary>
        public CheckBox[] m_CudaCheckBoxes = new CheckBox[0];
        public CheckBox[] m_CudaPriorityCheckBoxes = new CheckBox[0];
        public TreeView materialTreeView;
        public GroupBox groupBoxMaterials;
        public TreeView settingsTreeView;
        public Button SettingsOpenViewportButton;
        public Button CancelLoadButton;
        /// <summary>
        /// While true, tree selection changes do not rebuild the edit controls; DisconnectNode sets
        /// it around its tree refill.
        /// </summary>
        public bool m_IgnoreTreeSelectionEvents = false;
        public bool IsSetupFormVisible = true;

        // lays out anchored edit controls against the whole box: Mono shifts Left|Right-anchored children of a plain GroupBox upwards on every layout
        private class NodeEditGroupBox : GroupBox
        {
            public override Rectangle DisplayRectangle
            {
                get { return ClientRectangle; }
            }
        }

        /// <summary>
        /// The leading space is part of the text. The favourites handler ignores a selection with
        /// exactly this text and selects it again after applying a favourite.
        /// </summary>
        private const string m_SelectFavouriteString = " Select to apply favourite to material";

        private GroupBox m_SettingsGroupBox;
        private TabControl m_TabControl;
        private TabPage m_MaterialsTab;
        private Panel m_DevicesPanel;
        private Label m_StatusLabel;
        private Label m_ActivationLabel;
        private ContextMenuStrip m_SettingsMenu;
        private ContextMenuStrip m_MaterialMenu;
        private ToolStripMenuItem m_SettingsPasteItem;
        private ToolStripMenuItem m_MaterialPasteItem;
        /// <summary>
        /// The document subscribed to in the constructor, kept so CleanUpPriorToClosing
        /// unsubscribes from that same document even if another one is active by then.
        /// </summary>
        private Autodesk.AutoCAD.ApplicationServices.Document m_Document;

        /// <summary>
        /// The controls must exist before the trees are handed to ViewManager and MaterialManager.
        /// The lock checkbox and the favourites list are filled before their handlers are attached,
        /// so the initial values neither write back to the configuration nor load a favourite.
        /// </summary>
        public SetupForm()
        {
            InitializeComponent();

            ViewManager.SetTreeView(settingsTreeView, m_SettingsGroupBox);
            MaterialManager.SetTreeView(materialTreeView, groupBoxMaterials);

            resolutionLockCheckBox.Checked = UiManager.Configuration.ResolutionLocked;
            resolutionLockCheckBox.CheckedChanged += new EventHandler(resolutionLockCheckBox_CheckedChanged);

            HostManager.FillFavouritesComboBox(this);
            favouritesComboBox.SelectedIndexChanged += new EventHandler(favouritesComboBox_SelectedIndexChanged);

            m_Document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document, selection changes are not tracked.
            if (m_Document != null)
            {
                m_Document.ImpliedSelectionChanged += new EventHandler(Document_ImpliedSelectionChanged);
            }
        }

        /// <summary>
        /// Layout relies on docking order: WinForms docks the controls added last first. So the
        /// status panel and each tab's top and bottom panels claim their edges before the tree or
        /// tab control added first fills what remains. Each tree gets its own image list, every
        /// context menu item goes through AddMenuItem, and layout is suspended until everything is
        /// added.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Size = new Size(360, 640);

            // status area
            Panel statusPanel = new Panel();
            statusPanel.Dock = DockStyle.Bottom;
            statusPanel.Size = new Size(360, 48);
            m_StatusLabel = new Label();
            m_StatusLabel.AutoSize = false;
            m_StatusLabel.Location = new Point(4, 4);
            m_StatusLabel.Size = new Size(260, 18);
            m_StatusLabel.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            m_ActivationLabel = new Label();
            m_ActivationLabel.AutoSize = false;
            m_ActivationLabel.Location = new Point(4, 24);
            m_ActivationLabel.Size = new Size(260, 18);
            m_ActivationLabel.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            CancelLoadButton = new Button();
            CancelLoadButton.Text = "Cancel Load";
            CancelLoadButton.Location = new Point(270, 4);
            CancelLoadButton.Size = new Size(84, 24);
            CancelLoadButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            CancelLoadButton.Visible = false;
            CancelLoadButton.Click += new EventHandler(CancelLoadButton_Click);
            statusPanel.Controls.Add(m_StatusLabel);
            statusPanel.Controls.Add(m_ActivationLabel);
            statusPanel.Controls.Add(CancelLoadButton);

            ImageList settingsImages = CreateNodeImageList();
            ImageList materialImages = CreateNodeImageList();

            // render settings tab
            TabPage settingsTab = new TabPage("Render Settings");
            settingsTreeView = new TreeView();
            settingsTreeView.Dock = DockStyle.Fill;
            settingsTreeView.HideSelection = false;
            settingsTreeView.ImageList = settingsImages;
            settingsTreeView.AfterSelect += new TreeViewEventHandler(settingsTreeView_AfterSelect);
            settingsTreeView.NodeMouseClick += new TreeNodeMouseClickEventHandler(TreeView_NodeMouseClick);
            m_SettingsGroupBox = new NodeEditGroupBox();
            m_SettingsGroupBox.Text = "Node Settings";
            m_SettingsGroupBox.Dock = DockStyle.Bottom;
            m_SettingsGroupBox.Height = 160;
            Panel settingsTop = new Panel();
            settingsTop.Dock = DockStyle.Top;
            settingsTop.Height = 32;
            SettingsOpenViewportButton = new Button();
            SettingsOpenViewportButton.Text = "Open Viewport";
            SettingsOpenViewportButton.Location = new Point(4, 4);
            SettingsOpenViewportButton.Size = new Size(110, 24);
            SettingsOpenViewportButton.Click += new EventHandler(SettingsOpenViewportButton_Click);
            resolutionLockCheckBox = new CheckBox();
            resolutionLockCheckBox.Text = "Lock Resolution";
            resolutionLockCheckBox.Location = new Point(124, 6);
            resolutionLockCheckBox.AutoSize = true;
            settingsTop.Controls.Add(SettingsOpenViewportButton);
            settingsTop.Controls.Add(resolutionLockCheckBox);
            settingsTab.Controls.Add(settingsTreeView);
            settingsTab.Controls.Add(m_SettingsGroupBox);
            settingsTab.Controls.Add(settingsTop);

            m_SettingsMenu = new ContextMenuStrip();
            AddMenuItem(m_SettingsMenu, "Save to Default", delegate { ViewManager.MenuCommand_SaveToDefault(); });
            AddMenuItem(m_SettingsMenu, "Load from Default", delegate { ViewManager.MenuCommand_LoadFromDefault(); });
            AddMenuItem(m_SettingsMenu, "Export...", delegate { ViewManager.MenuCommand_Export(); });
            AddMenuItem(m_SettingsMenu, "Import...", delegate { ViewManager.MenuCommand_Import(); });
            AddMenuItem(m_SettingsMenu, "Copy", delegate { ViewManager.MenuCommand_Copy(); });
            m_SettingsPasteItem = AddMenuItem(m_SettingsMenu, "Paste", delegate { ViewManager.MenuCommand_Paste(); });
            AddMenuItem(m_SettingsMenu, "Save to View", delegate { ViewManager.MenuCommand_SaveToView(); });
            AddMenuItem(m_SettingsMenu, "Delete from View", delegate { ViewManager.MenuCommand_DeleteFromView(); });
            m_SettingsMenu.Opening += new System.ComponentModel.CancelEventHandler(m_SettingsMenu_Opening);
            settingsTreeView.ContextMenuStrip = m_SettingsMenu;

            // materials tab
            m_MaterialsTab = new TabPage("Materials");
            Panel materialsTop = new Panel();
            materialsTop.Dock = DockStyle.Top;
            materialsTop.Size = new Size(350, 84);
            sceneMaterialsComboBox = AddLabelledComboBox(materialsTop, "Scene:", 4);
            selectionMaterialsComboBox = AddLabelledComboBox(materialsTop, "Selection:", 30);
            favouritesComboBox = AddLabelledComboBox(materialsTop, "Favourites:", 56);
            sceneMaterialsComboBox.SelectedIndexChanged += new EventHandler(materialsComboBox_SelectedIndexChanged);
            selectionMaterialsComboBox.SelectedIndexChanged += new EventHandler(materialsComboBox_SelectedIndexChanged);
            materialTreeView = new TreeView();
            materialTreeView.Dock = DockStyle.Fill;
            materialTreeView.HideSelection = false;
            materialTreeView.ImageList = materialImages;
            materialTreeView.AfterSelect += new TreeViewEventHandler(materialTreeView_AfterSelect);
            materialTreeView.NodeMouseClick += new TreeNodeMouseClickEventHandler(TreeView_NodeMouseClick);
            groupBoxMaterials = new NodeEditGroupBox();
            groupBoxMaterials.Text = "Node Settings";
            groupBoxMaterials.Dock = DockStyle.Bottom;
            groupBoxMaterials.Height = 160;
            m_MaterialsTab.Controls.Add(materialTreeView);
            m_MaterialsTab.Controls.Add(groupBoxMaterials);
            m_MaterialsTab.Controls.Add(materialsTop);

            m_MaterialMenu = new ContextMenuStrip();
            AddMenuItem(m_MaterialMenu, "Save to Default", delegate { MaterialManager.MenuCommand_SaveToDefault(); });
            AddMenuItem(m_MaterialMenu, "Load from Default", delegate { MaterialManager.MenuCommand_LoadFromDefault(); });
            AddMenuItem(m_MaterialMenu, "Save All to Default", delegate { MaterialManager.MenuCommand_SaveAllMaterialsToDefault(); });
            AddMenuItem(m_MaterialMenu, "Re-convert", delegate { MaterialManager.MenuCommand_ReconvertMaterial(); });
            AddMenuItem(m_MaterialMenu, "Export...", delegate { MaterialManager.MenuCommand_Export(); });
            AddMenuItem(m_MaterialMenu, "Import...", delegate { MaterialManager.MenuCommand_Import(); });
            AddMenuItem(m_MaterialMenu, "Copy", delegate { MaterialManager.MenuCommand_Copy(); });
            m_MaterialPasteItem = AddMenuItem(m_MaterialMenu, "Paste", delegate { MaterialManager.MenuCommand_Paste(); });
            AddMenuItem(m_MaterialMenu, "Save as Favourite...", delegate { MaterialManager.MenuCommand_SaveAsFavourite(); });
            AddMenuItem(m_MaterialMenu, "Load from ORBX...", delegate { MaterialManager.MenuCommand_LoadMaterialFromORBX(); });
            AddMenuItem(m_MaterialMenu, "Load from Local DB...", delegate { MaterialManager.MenuCommand_LoadMaterialFromORBX(true); });
            AddMenuItem(m_MaterialMenu, "Load from LiveDB", delegate { MaterialManager.MenuCommand_LoadFromLiveDB(); });
            AddMenuItem(m_MaterialMenu, "Export to ORBX", delegate { MaterialManager.MenuCommand_ExportMaterialToORBX(); });
            m_MaterialMenu.Opening += new System.ComponentModel.CancelEventHandler(m_MaterialMenu_Opening);
            materialTreeView.ContextMenuStrip = m_MaterialMenu;

            // devices tab
            TabPage devicesTab = new TabPage("Devices");
            m_DevicesPanel = new Panel();
            m_DevicesPanel.Dock = DockStyle.Fill;
            m_DevicesPanel.AutoScroll = true;
            devicesTab.Controls.Add(m_DevicesPanel);

            m_TabControl = new TabControl();
            m_TabControl.Dock = DockStyle.Fill;
            m_TabControl.TabPages.Add(settingsTab);
            m_TabControl.TabPages.Add(m_MaterialsTab);
            m_TabControl.TabPages.Add(devicesTab);

            Controls.Add(m_TabControl);
            Controls.Add(statusPanel);
            ResumeLayout(false);
        }

        /// <summary>
        /// Holds one empty 16 x 16 bitmap per node icon, so image indexes from 0 to NodeIconCount -
        /// 1 are valid; each call builds a separate list.
        /// </summary>
        private static ImageList CreateNodeImageList()
        {
            ImageList imageList = new ImageList();
            imageList.ImageSize = new Size(16, 16);
            for (int i = 0; i < OctaneWrapper.NodeIconCount; i++)
            {
                imageList.Images.Add(new Bitmap(16, 16));
            }
            return imageList;
        }

        /// <summary>
        /// The label sits 3 pixels lower to line up with the combo's text. The combo starts at x 76
        /// and is panel.Width - 80 wide, e.g. 270 pixels on the 350-wide materials panel, reaching
        /// x 346; its Left|Right anchor then stretches it with the panel.
        /// </summary>
        private static ComboBox AddLabelledComboBox(Panel panel, string title, int y)
        {
            Label label = new Label();
            label.Text = title;
            label.AutoSize = true;
            label.Location = new Point(4, y + 3);
            ComboBox comboBox = new ComboBox();
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.Location = new Point(76, y);
            comboBox.Size = new Size(panel.Width - 80, 21);
            comboBox.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            panel.Controls.Add(label);
            panel.Controls.Add(comboBox);
            return comboBox;
        }

        private static ToolStripMenuItem AddMenuItem(ContextMenuStrip menu, string text, Action command)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            // Every menu command runs inside this handler, so an exception is shown under the item
            // text, e.g. "MenuCommand Copy", instead of escaping the click.
            item.Click += delegate
            {
                try
                {
                    command();
                }
                catch (Exception ex)
                {
                    UiManager.DisplayException("MenuCommand " + text, ex);
                }
            };
            menu.Items.Add(item);
            return item;
        }

        //////////////
        // STATUS
        //////////////

        public void SetStatusText(string text)
        {
            // Calls from another thread are marshalled asynchronously to the UI thread. On the UI
            // thread the label is repainted at once, which lets the text show during LoadScene's
            // busy loop.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetStatusText), text);
                return;
            }
            m_StatusLabel.Text = text;
            m_StatusLabel.Refresh();
        }

        public void SetActivationStatus()
        {
            // Reflects the flag at call time; the label does not follow later changes by itself.
            m_ActivationLabel.Text = UiManager.m_OctaneAuthenticated ? "Octane activated" : "Octane not activated";
        }

        public void SelectMaterialTab()
        {
            m_TabControl.SelectedTab = m_MaterialsTab;
        }

        public void CleanUpPriorToClosing()
        {
            if (m_Document != null)
            {
                // Removing a newly created delegate works because delegates compare equal by
                // target and method.
                m_Document.ImpliedSelectionChanged -= new EventHandler(Document_ImpliedSelectionChanged);
                m_Document = null;
            }
            Node.ClearNodeEditControls(m_SettingsGroupBox);
            Node.ClearNodeEditControls(groupBoxMaterials);
        }

        //////////////
        // DEVICES
        //////////////

        public void PopulateCudaDevices()
        {
            // Controls.Clear does not dispose the removed controls, so they are copied out first
            // and disposed afterwards.
            Control[] oldControls = new Control[m_DevicesPanel.Controls.Count];
            m_DevicesPanel.Controls.CopyTo(oldControls, 0);
            m_DevicesPanel.Controls.Clear();
            foreach (Control oldControl in oldControls)
            {
                oldControl.Dispose();
            }
            int nDevices = OctaneWrapper.GetDeviceCount();
            m_CudaCheckBoxes = new CheckBox[nDevices];
            m_CudaPriorityCheckBoxes = new CheckBox[nDevices];
            for (int i = 0; i < nDevices; i++)
            {
                // Rows are 26 pixels apart starting at y 10. The Apply button goes at 16 +
                // nDevices * 26, e.g. 68 for two devices, which is 10 pixels under the second row
                // ending at 58.
                int y = 10 + i * 26;
                m_CudaCheckBoxes[i] = new CheckBox();
                m_CudaCheckBoxes[i].Text = OctaneWrapper.GetDeviceName(i);
                m_CudaCheckBoxes[i].Location = new Point(10, y);
                m_CudaCheckBoxes[i].Size = new Size(220, 22);
                // Both boxes start from the state Octane reports for device i.
                m_CudaCheckBoxes[i].Checked = OctaneWrapper.GetDeviceRenderActivity(i);
                m_CudaPriorityCheckBoxes[i] = new CheckBox();
                m_CudaPriorityCheckBoxes[i].Text = "Priority";
                m_CudaPriorityCheckBoxes[i].Location = new Point(240, y);
                m_CudaPriorityCheckBoxes[i].Size = new Size(80, 22);
                m_CudaPriorityCheckBoxes[i].Checked = OctaneWrapper.GetDeviceUsesRenderPriority(i);
                m_DevicesPanel.Controls.Add(m_CudaCheckBoxes[i]);
                m_DevicesPanel.Controls.Add(m_CudaPriorityCheckBoxes[i]);
            }
            Button applyButton = new Button();
            applyButton.Text = "Apply";
            applyButton.Location = new Point(10, 16 + nDevices * 26);
            applyButton.Size = new Size(80, 24);
            applyButton.Click += new EventHandler(ApplyDevicesButton_Click);
            m_DevicesPanel.Controls.Add(applyButton);
        }

        private void ApplyDevicesButton_Click(object sender, EventArgs e)
        {
            try
            {
                UiManager.ApplyCudaDevices();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("ApplyDevicesButton_Click", ex);
            }
        }

        //////////////
        // EVENTS
        //////////////

        private void Document_ImpliedSelectionChanged(object sender, EventArgs e)
        {
            // Refreshes the selection combo box on every implied selection change; errors are
            // shown instead of propagating into the AutoCAD event.
            try
            {
                HostManager.PopulateSelectionMaterialsComboBox();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("Document_ImpliedSelectionChanged", ex);
            }
        }

        private void CancelLoadButton_Click(object sender, EventArgs e)
        {
            try
            {
                RenderManager.CancelLoad();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("CancelLoadButton_Click", ex);
            }
        }

        private void SettingsOpenViewportButton_Click(object sender, EventArgs e)
        {
            try
            {
                UiManager.ShowViewportForm();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("SettingsOpenViewportButton_Click", ex);
            }
        }

        private void resolutionLockCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                UiManager.SaveResolutionLockToConfiguration();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("resolutionLockCheckBox_CheckedChanged", ex);
            }
        }

        private void settingsTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ShowNodeEditControls(e.Node, m_SettingsGroupBox);
        }

        private void materialTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ShowNodeEditControls(e.Node, groupBoxMaterials);
        }

        private void ShowNodeEditControls(TreeNode treeNode, GroupBox groupBox)
        {
            try
            {
                // Nothing happens for a tree item without a Node tag, or while DisconnectNode
                // suppresses selection events; otherwise the group box is cleared and rebuilt for
                // the node.
                Node node = (treeNode == null) ? null : treeNode.Tag as Node;
                if (m_IgnoreTreeSelectionEvents || node == null)
                {
                    return;
                }
                Node.ClearNodeEditControls(groupBox);
                node.CreateNodeEditControls(groupBox);
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("TreeView_AfterSelect", ex);
            }
        }

        private void TreeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // A right click changes the selection just as a left click does.
            if (e.Button == MouseButtons.Right)
            {
                ((TreeView)sender).SelectedNode = e.Node;
            }
        }

        private void m_SettingsMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = !PrepareMenu(settingsTreeView, m_SettingsPasteItem);
        }

        private void m_MaterialMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = !PrepareMenu(materialTreeView, m_MaterialPasteItem);
        }

        /// <summary>
        /// An empty tree cancels the menu. With no selection, the root is selected first, which
        /// raises AfterSelect and shows its edit controls. Paste is enabled only when the selected
        /// node's CanPasteFromClipboard returns true.
        /// </summary>
        private static bool PrepareMenu(TreeView treeView, ToolStripMenuItem pasteItem)
        {
            if (treeView.Nodes.Count == 0)
            {
                return false;
            }
            if (treeView.SelectedNode == null)
            {
                treeView.SelectedNode = treeView.Nodes[0];
            }
            pasteItem.Enabled = ((Node)treeView.SelectedNode.Tag).CanPasteFromClipboard();
            return true;
        }

        private void materialsComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Shared by the scene and selection combo boxes; items that are not
                // HostManager.UserData, or that have a null material index, are ignored.
                HostManager.UserData userData = ((ComboBox)sender).SelectedItem as HostManager.UserData;
                if (userData == null || userData.Value.m_MaterialIndex.IsNull)
                {
                    return;
                }
                Node node = MaterialManager.GetMaterialNode(userData.Value);
                if (node == null)
                {
                    return;
                }
                node.FillTreeView(materialTreeView);
                Node.ClearNodeEditControls(groupBoxMaterials);
                node.CreateNodeEditControls(groupBoxMaterials);
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("materialsComboBox_SelectedIndexChanged", ex);
            }
        }

        private void favouritesComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Selecting the prompt item again after loading raises this handler once more, and
                // this check ends that second call.
                if (favouritesComboBox.Text == m_SelectFavouriteString)
                {
                    return;
                }
                MaterialManager.LoadFromFavourites();
                favouritesComboBox.SelectedItem = m_SelectFavouriteString;
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("favouritesComboBox_SelectedIndexChanged", ex);
            }
        }

        public void comboBoxNodeType_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                ComboBox comboBox = (ComboBox)sender;
                // Looks in the settings tree first, then the material tree; a combo box found in
                // neither is ignored.
                Node node = FindNodeWithTypeComboBox(settingsTreeView.Nodes, comboBox);
                if (node == null)
                {
                    node = FindNodeWithTypeComboBox(materialTreeView.Nodes, comboBox);
                }
                if (node == null)
                {
                    return;
                }

                string typeName = comboBox.SelectedItem as string;
                Node newNode = null;
                // No selection or the not-connected entry leaves the node as it is, the delete
                // entry disconnects it, and any other text is a type name to switch to.
                if (typeName == null || typeName == Node.NOT_CONNECTED_STRING)
                {
                    return;
                }
                else if (typeName == Node.DELETE_NODE_STRING)
                {
                    newNode = DisconnectNode(node);
                }
                else
                {
                    int newType = -1;
                    // Rows are scanned until one whose column 0 is "end". The index of the row
                    // whose column 2 equals the selected text becomes the new type, and -1 remains
                    // when none matches.
                    for (int n = 0; OctaneWrapper.ApiNodeTypesStr[n, 0] != "end"; n++)
                    {
                        if (OctaneWrapper.ApiNodeTypesStr[n, 2] == typeName)
                        {
                            newType = n;
                            break;
                        }
                    }
                    // An unknown name or the node's current type changes nothing, so reselecting
                    // the same type does not rebuild the node.
                    if (newType < 0 || newType == (int)node.m_OctaneApiNodeType)
                    {
                        return;
                    }
                    newNode = Node.ChangeNodeType(node, newType);
                }
                if (newNode == null)
                {
                    return;
                }
                // The group box is picked from the tree the new node belongs to; any tree other
                // than the material tree counts as the settings tree.
                GroupBox groupBox = (newNode.m_TreeView == materialTreeView) ? groupBoxMaterials : m_SettingsGroupBox;
                Node.ClearNodeEditControls(groupBox);
                newNode.CreateNodeEditControls(groupBox);
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("comboBoxNodeType_SelectedIndexChanged", ex);
            }
        }

        // replaces the node by a null node: ReplaceNode connects its Zero handle to the parent's pin
        private Node DisconnectNode(Node node)
        {
            TreeView treeView = node.m_TreeView;
            Node newNode = new Node(IntPtr.Zero, node.m_PinName, null);
            Node.ReplaceNode(node, newNode);
            Node root = newNode;
            // The whole tree is refilled from its root, so the refill includes the replacement at
            // whatever depth it sits.
            while (root.m_Parent != null)
            {
                root = root.m_Parent;
            }
            // Suppressed while refilling and reselecting so ShowNodeEditControls does not react;
            // the caller rebuilds the edit controls for the new node itself.
            m_IgnoreTreeSelectionEvents = true;
            root.FillTreeView(treeView);
            treeView.SelectedNode = newNode.m_TreeNode;
            m_IgnoreTreeSelectionEvents = false;
            return newNode;
        }

        /// <summary>
        /// Depth-first search that returns the first node whose type combo box is the given one, or
        /// null when no node in the collection or its descendants has it.
        /// </summary>
        private static Node FindNodeWithTypeComboBox(TreeNodeCollection treeNodes, ComboBox comboBox)
        {
            foreach (TreeNode treeNode in treeNodes)
            {
                Node node = treeNode.Tag as Node;
                if (node != null && node.m_NodeEditCtrl_NodeTypeComboBox == comboBox)
                {
                    return node;
                }
                node = FindNodeWithTypeComboBox(treeNode.Nodes, comboBox);
                if (node != null)
                {
                    return node;
                }
            }
            return null;
        }
    }
}
