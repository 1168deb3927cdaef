/*
 * Keeps a managed mirror of an OctaneRender node graph. Each Node holds a handle to its native
 * node, its pin name in the parent, a cached value (four floats, three ints, or an image path plus
 * package) and parent, first-child and sibling links that form the tree. Trees come from three
 * sources: native graphs through CreateNodesFromOctaneApiNodes, and XML or the clipboard as a flat
 * pre-order list of NodeSerializer entries that name their parent by reference number and are
 * rebuilt by CreateNodeFromNodeSerializerArray. FillTreeView shows the tree in a WinForms
 * TreeView, and CreateNodeEditControls fills a GroupBox with editors. The editors' handlers change
 * the cached value, push it with SetOctaneApiNodeValue and tell RenderManager to update. Static
 * fields shared by all nodes hold the clipboard, the reference-number counter, the XML load error
 * flag and the missing-texture search cancel flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;

using Autodesk.AutoCAD.EditorInput;

using System.Xml;
using System.Xml.Serialization;
using System.IO;

using System.Threading;
using System.Runtime.InteropServices;

namespace Cysarel.OctaneRender.AutoCADPlugin
{

    /// <summary>
    /// A node either has a native handle in m_OctaneApiNode or is a null node (m_NullNode) for an
    /// unconnected pin. Most methods return early or show a message when the handle is zero. Code
    /// that builds nodes by type must therefore call CreateOctaneApiNode before pushing values or
    /// connecting pins.
    /// </summary>
    public class Node
    {
        /// <summary>
        /// Nested enum with five explicit numeric codes; because each value is spelled out,
        /// reordering the members does not change what they convert to.
        /// </summary>
        public enum Type
        {
            NT_FLOAT = 6,
            NT_TRANSFORM = 27,
            NT_RGB = 33,
            NT_TEX_IMAGE = 34,
            NT_TEX_FLOAT = 36
        }

        /// <summary>
        /// Extra entry added to the node type combo box only when CanBeDisconnected returns true;
        /// the combo box's selection handler belongs to the setup form and is attached in
        /// CreateNodeEditControls.
        /// </summary>
        public static string DELETE_NODE_STRING = "Disconnect";
        /// <summary>
        /// Shown in brackets in the tree text of null nodes and offered as the first combo box
        /// entry for null nodes, where it is also the initial selection.
        /// </summary>
        public static string NOT_CONNECTED_STRING = "Not Connected";

        /// <summary>
        /// Separator between a file path and an ORBX package name in a serialized image value; it
        /// has four characters, which is why SplitPackageFromNodeValueString skips four characters
        /// after its index.
        /// </summary>
        public static string PKG_STRING = "pkg:";

        /// <summary>
        /// Holds the fstop value from an earlier serializer entry while a tree loads, so that a
        /// later ISO entry under the same camera imager can use it; it is static, so the last value
        /// seen carries over between loads.
        /// </summary>
        static float m_LastFstop = 0.0f;

        /// <summary>
        /// The three defaults constants are joined by DefaultFileExists into LocalApplicationData
        /// plus the folder, a backslash, the cleansed name and the ".xml" extension.
        /// </summary>
        public const Environment.SpecialFolder defaultsPath = Environment.SpecialFolder.LocalApplicationData;
        public const string defaultsFolder = "\\OctaneRender for AutoCAD \\Defaults";
        public const string defaultsFileExtension = ".xml";

        /// <summary>
        /// Every TrackBar created here runs from 0 to this value; SetSliderValue and
        /// Trackbar_ValueChanged map the pin's own range onto 0..10000 and back, so this sets the
        /// slider's resolution.
        /// </summary>
        private const int m_SliderMaxValue = 10000;

        /// <summary>
        /// Node types created as standalone native nodes with OctaneWrapper.CreateNode and then
        /// plugged into a pin, instead of being created with CreateInternalNode inside the parent's
        /// pin; ChangeNodeType and CreateOctaneApiNode both branch on membership in this list.
        /// </summary>
        private static List<OctaneNodeType> externalNodes = new List<OctaneNodeType>() { OctaneNodeType.NODETYPE_MATERIAL_DIFFUSE,
                                                                            OctaneNodeType.NODETYPE_MATERIAL_GLOSSY,
                                                                            OctaneNodeType.NODETYPE_MATERIAL_PORTAL,
                                                                            OctaneNodeType.NODETYPE_MATERIAL_MIX,
                                                                            OctaneNodeType.NODETYPE_MATERIAL_SPECULAR,
                                                                            OctaneNodeType.NODETYPE_RENDER_TARGET,
                                                                            OctaneNodeType.NODETYPE_CAMERAIMAGER,
                                                                            OctaneNodeType.NODETYPE_DAYLIGHTENVIRONMENT,
                                                                            OctaneNodeType.NODETYPE_TEXTUREENVIRONMENT,
                                                                            OctaneNodeType.NODETYPE_THINLENSCAMERA,
                                                                            OctaneNodeType.NODETYPE_PANORAMIC_CAMERA,
                                                                            OctaneNodeType.NODETYPE_MESH,
                                                                            OctaneNodeType.NODETYPE_GEOMETRY_SCATTER,
                                                                            OctaneNodeType.NT_OBJECTLAYER_MAP,
                                                                            OctaneNodeType.NODETYPE_PATHTRACINGKERNEL,
                                                                            OctaneNodeType.NODETYPE_PMCKERNEL,
                                                                            OctaneNodeType.NODETYPE_INFOCHANNELKERNEL,
                                                                            OctaneNodeType.NODETYPE_DIRECTLIGHTINGKERNEL };

        /// <summary>
        /// Set by CreateNodeFromNodeSerializerArray when an entry throws; LoadNodeTreeFromXmlFile
        /// clears it before its loop and stops with a null root as soon as it becomes true.
        /// </summary>
        private static bool m_FatalErrorLoadingXML = false;

        /// <summary>
        /// Captions for list-int pins. For these plain arrays the stored int is the array position:
        /// ParamToString indexes with it and the combo box sets SelectedIndex to it. Inserting an
        /// entry therefore shifts the meaning of every stored value after it.
        /// </summary>
        public static string[] GiModes = { "None", "Ambient", "Sample Environment", "Ambient Occlusion", "Diffuse" };
        public static string[] DaylightModels = { "Old", "New" };
        public static string[] CameraModes = { "Spherical Camera", "Cylindrical Camera" };
        public static string[] InfoChannelKernelTypes = { "Geometric Normals", "Shading Normals", "Position", "Z depth", "Material ID", "Texture coordinates", "Not Used", "Wireframe", "Interpolated Vertex Normals", "Object Layer Id", "Ambient Occlusion", "Motion Vector" };
        public static string[] RotationOrders = { "XYZ", "XZY", "YXZ", "YZX", "ZXY", "ZYX" };
        /// <summary>
        /// Kept as a dictionary because the stored values are not consecutive from zero (1, 3 and
        /// 4). The combo box handler maps a caption back to its key, so picking "Object Space"
        /// stores 3.
        /// </summary>
        public static Dictionary<int, string> PositionTypes = new Dictionary<int, string>() { { 1, "World Space" }, { 3, "Object Space" }, { 4, "Normal Space" } };
        public static string[] BorderModes = { "Wrap Around", "Black Color", "White Color", "Clamp Value", "Mirror" };
        /// <summary>
        /// Keys 8 to 13 are the stored values, and each caption doubles the previous size, from
        /// 256x256 at 8 to 8192x8192 at 13; lookups go through the key, never the position.
        /// </summary>
        public static Dictionary<int, string> LevelOfDetails = new Dictionary<int, string>() { { 8, "256x256" }, { 9, "512x512" }, { 10, "1024x1024" }, { 11, "2048x2048" }, { 12, "4096x4096" }, { 13, "8192x8192" } };
        public static string[] StereoModes = { "No Stereo", "Off-Axis", "Parallel" };
        /// <summary>
        /// Starts at key 1, so the list position of a caption is one less than its stored value;
        /// the same dictionary mapping as PositionTypes is used in the editor.
        /// </summary>
        public static Dictionary<int, string> StereoOutputs = new Dictionary<int, string>() { { 1, "Left" }, { 2, "Right" }, { 3, "Side-by-Side" }, { 4, "Anaglyphic" } };
        public static string[] NoiseTypes = { "Perlin", "Turbulence", "Circular", "Chips" };

       

        // Clipboard variables
        private static string m_ClipboardNodeCategory = "";
        /// <summary>
        /// Flat pre-order serializer list of the last copied subtree, with the copied node itself
        /// as entry 0. It is written by SetClipboardNode together with the category string above
        /// it, and read by PasteFromClipboard. Being static, it is one clipboard for all nodes.
        /// </summary>
        private static NodeSerializerArrayContainer m_ClipboardNodes = null;
        /// <summary>
        /// A new NumberFormatInfo uses "." as its decimal separator, so numbers formatted with it
        /// show a point whatever the user's culture. Only the NODETYPE_FLOAT case of ParamToString
        /// uses it; other float text here, and float.Parse, follow the current culture.
        /// </summary>
        public static NumberFormatInfo m_FloatFormat = new NumberFormatInfo() { NumberGroupSeparator = "." };

        /// <summary>
        /// Once the user cancels the folder prompt in CheckTexturemapExists this becomes true, and
        /// later missing textures are not searched for; nothing in this class sets it back to
        /// false.
        /// </summary>
        private static bool m_SearchMissingTexturemapCancelled = false;


        // Basic Node Info
        public PinInfo m_PinInfo;
        /// <summary>
        /// Zero for null nodes, for nodes not yet given a native node by CreateOctaneApiNode, and
        /// after ClearAllOctaneApiNodeReferences.
        /// </summary>
        public IntPtr m_OctaneApiNode;
        /// <summary>
        /// Null for a root node; ReplaceNode, ChangeNodeType and PasteFromClipboard treat a null
        /// parent as the material or proxy root case.
        /// </summary>
        public Node m_Parent;
        /// <summary>
        /// Name of the pin this node fills on its parent; for root material nodes
        /// CreateOctaneApiNode and ChangeNodeType also pass it to OctaneWrapper.SetName.
        /// </summary>
        public string m_PinName;
        /// <summary>
        /// Also used as a row index into OctaneWrapper.ApiNodeTypesStr, whose column 0 is the
        /// serialized type name, column 1 the category and column 2 the display name.
        /// </summary>
        public OctaneNodeType m_OctaneApiNodeType;
        /// <summary>
        /// Read from the native node in the handle constructor and in CreateOctaneApiNode.
        /// </summary>
        public int m_NumPins;
        /// <summary>
        /// Children form a doubly linked list that starts at the parent's m_FirstChild.
        /// InitVariables appends to the end, ReplaceNode inserts after the old node, and
        /// DeleteThisAndAllChildNodes unlinks.
        /// </summary>
        public Node m_NextSibling;
        public Node m_PreviousSibling;
        public Node m_FirstChild;

        /// <summary>
        /// Cached value of the node. Float, float texture and RGB types use the four floats, int,
        /// bool, resolution and list types use the three ints, and image types use the string. Only
        /// the member that matches m_OctaneApiNodeType is read, written or serialized.
        /// </summary>
        public Float4 m_NodeValueFloat4;
        public Int3 m_NodeValueInt3;
        /// <summary>
        /// Full path of an image file, without the package part, which lives in m_Package.
        /// </summary>
        public string m_NodeValueString;

        // Node Tree View Info
        public TreeNode m_TreeNode;

        // Node Serilizer Info
        public int m_NodeReferenceNumber;

        // Node Database Element Index
        public ElementIndex m_ElementIndex;

        /// <summary>
        /// Set by FillTreeView; CreateNodeEditControls shows an internal error and builds nothing
        /// while it is null.
        /// </summary>
        public TreeView m_TreeView;

        // Node Edit Controls
        private GroupBox m_NodeEditGroupBox;
        /// <summary>
        /// Rebuilt on every call to CreateNodeEditControls, so its handler is attached once per
        /// combo box.
        /// </summary>
        public ComboBox m_NodeEditCtrl_NodeTypeComboBox;
        /// <summary>
        /// Each of the three text boxes stores its TrackBar in Tag and the TrackBar stores the box
        /// in its own Tag; the handlers use this cross link to find the partner control.
        /// </summary>
        private TextBox m_NodeEditCtrl_TextBox1;
        private TextBox m_NodeEditCtrl_TextBox2;
        private TextBox m_NodeEditCtrl_TextBox3;
        private CheckBox m_NodeEditCtrl_CheckBox;
        private Button m_NodeEditCtrl_ImageButton;
        private Button m_NodeEditCtrl_ColorButton;
        /// <summary>
        /// Used for list-int pins other than "response"; how its selection becomes a stored int
        /// depends on the pin name (see ListIntComboBox_SelectedIndexChanged).
        /// </summary>
        private ComboBox m_NodeEditCtrl_ListIntComboBox;
        private ComboBox m_NodeEditCtrl_ResponseComboBox;
        private CheckBox m_NodeEditCtrl_LockAspectRatioCheckBox;
        private ComboBox m_NodeEditCtrl_ResolutionsComboBox;
        /// <summary>
        /// Created only for three-component float pins named "scale"; FloatField_TextChanged
        /// applies the lock only while this is non-null and the shared configuration flag is set.
        /// </summary>
        private Button m_NodeEditCtrl_ScaleSliderLockButton;

        /// <summary>
        /// Set by SetSliderValue around its own TrackBar.Value assignment, so Trackbar_ValueChanged
        /// does not write the slider position back into the text box.
        /// </summary>
        private bool m_IgnoreSliderEvent;

        /// <summary>
        /// True for a pin with no node behind it, or when the parent's native node has no such pin;
        /// GetOctaneApiNodeValue and SetOctaneApiNodeValue return at once for such nodes.
        /// </summary>
        public bool m_NullNode;

        // Clipboard node functions
        public static int m_TempNodeReferenceNumber = 0;

        public bool m_IsCameraLocked = false;
        /// <summary>
        /// Width divided by height, taken by StoreCurrentAspectRatio; IntField_TextChanged keeps it
        /// when the resolution is locked.
        /// </summary>
        private double m_ResolutionLockAspectRatio;
        /// <summary>
        /// Set while a handler writes to the other text boxes, so the TextChanged events raised by
        /// those writes return at once instead of running the handler again.
        /// </summary>
        private bool m_IgnoreTextChangedEvent;
        /// <summary>
        /// m_Slider21Ratio is y/x and m_Slider31Ratio is z/x, taken when the scale editor is built
        /// or the lock is switched on; the locked handlers keep these proportions.
        /// </summary>
        float m_Slider21Ratio;
        float m_Slider31Ratio;

        /// <summary>
        /// Resets the cached value, package and links, then appends this node at the end of the
        /// parent's child list by walking the sibling chain. Callers must set m_Parent first, as
        /// both constructors do. Example: a parent with children A and B gets C with
        /// B.m_NextSibling = C and C.m_PreviousSibling = B.
        /// </summary>
        private void InitVariables()
        {
            m_NodeValueFloat4.x = 0;
            m_NodeValueFloat4.y = 0;
            m_NodeValueFloat4.z = 0;

            m_NodeValueInt3.x = 0;
            m_NodeValueInt3.y = 0;
            m_NodeValueInt3.x = 0;

            m_NodeValueString = "";

            m_Package = "";

            m_FirstChild = null;
            m_NextSibling = null;
            m_PreviousSibling = null;

            if (m_Parent != null)
            {
                if (m_Parent.m_FirstChild == null)
                {
                    m_Parent.m_FirstChild = this;
                }
                else
                {
                    Node LastChild = m_Parent.m_FirstChild;
                    while (LastChild.m_NextSibling != null)
                    {
                        LastChild = LastChild.m_NextSibling;
                    }
                    LastChild.m_NextSibling = this;

                    m_PreviousSibling = LastChild;
                }
            }
        }

        /// <summary>
        /// Builds a managed node with no native node; the caller must call CreateOctaneApiNode
        /// before values can be pushed. Pin info is not read here, since StorePinInfo runs later
        /// inside CreateOctaneApiNode.
        /// </summary>
        public Node(OctaneNodeType octaneApiNodeType, string pinName, Node parent)
        {
            m_Parent = parent;
            InitVariables();

            m_OctaneApiNode = IntPtr.Zero;
            m_OctaneApiNodeType = octaneApiNodeType;

            // A daylight-system float3 type is stored as a plain float with y preset to 1, so any
            // later code sees NODETYPE_FLOAT.
            if (m_OctaneApiNodeType == OctaneNodeType.NODETYPE_FLOAT3DAYLIGHTSYSTEM)
            {
                m_OctaneApiNodeType = OctaneNodeType.NODETYPE_FLOAT;
                m_NodeValueFloat4.y = 1f;
            }

            m_PinName = pinName;
            // An unknown type marks the node as a null node, which the tree shows as not
            // connected.
            if (m_OctaneApiNodeType == OctaneNodeType.NODETYPE_UNKNOWN)
            {
                m_NullNode = true;
            }
        }

        /// <summary>
        /// Wraps an existing native node: the type, pin count, pin info and current value are all
        /// read from it.
        /// </summary>
        public Node(IntPtr octaneApiNode, string pinName, Node parent)
        {
            m_Parent = parent;
            InitVariables();
            m_OctaneApiNode = octaneApiNode;
            m_PinName = pinName;

            // A zero handle gives an unknown null node. Pin info is still read from the parent so
            // that PopulateNodeTypeComboBox can offer node types that fit the empty pin.
            if (octaneApiNode == IntPtr.Zero)
            {
                m_OctaneApiNodeType = OctaneNodeType.NODETYPE_UNKNOWN;
                m_NullNode = true;

                StorePinInfo();
            }
            else
            {
                m_OctaneApiNodeType = (OctaneNodeType)OctaneWrapper.GetNodeType(m_OctaneApiNode);
                m_NumPins = OctaneWrapper.GetPinCount(m_OctaneApiNode);
                StorePinInfo();
                GetOctaneApiNodeValue();
            }
        }

        
        /// <summary>
        /// Attribute names used to read and write an image node's file path and package on the
        /// native node.
        /// </summary>
        private string A_FILENAME = "filename";
        private string A_PACKAGE = "package";

        /// <summary>
        /// Empty unless the image comes from an ORBX package; combined with the path as "path" +
        /// PKG_STRING + package when serialized.
        /// </summary>
        public string m_Package = "";

        /// <summary>
        /// Builds a managed subtree depth-first. Each node is made first, which links it into the
        /// parent through the constructor, and then one child is built per pin of the native node,
        /// including null children for empty pins. The render target's "mesh" pin is skipped, as
        /// IsSaveablePin also excludes it.
        /// </summary>
        public static Node CreateNodesFromOctaneApiNodes(IntPtr octaneApiNode, string pinName, Node parent = null)
        {
            Node thisNode = new Node(octaneApiNode, pinName, parent);

            if (octaneApiNode != IntPtr.Zero)
            {
                // Step through all pin nodes of current node
                int NumPins = OctaneWrapper.GetPinCount(octaneApiNode);
                for (int PinNum = 0; PinNum < NumPins; PinNum++)
                {
                    string ChildPinName = OctaneWrapper.GetPinName(octaneApiNode, PinNum);
                    IntPtr ChildOctaneApiNode = OctaneWrapper.GetPinNode(octaneApiNode, PinNum);

                    if (thisNode.m_OctaneApiNodeType != OctaneNodeType.NODETYPE_RENDER_TARGET ||
                        ChildPinName != "mesh")
                    {
                        CreateNodesFromOctaneApiNodes(ChildOctaneApiNode, ChildPinName, thisNode);
                    }
                }
            }

            return thisNode;
        }

        /// <summary>
        /// Fills m_PinInfo (type, component count, range, full name, log flag) by asking the
        /// parent's native node about this node's pin name; it does nothing for roots or while the
        /// parent has no native node.
        /// </summary>
        private void StorePinInfo()
        {
            if(m_Parent != null && m_Parent.m_OctaneApiNode != IntPtr.Zero)
            {
                OctaneWrapper.GetPinInfo(m_Parent.m_OctaneApiNode, m_PinName, ref m_PinInfo);
            }
        }

        /// <summary>
        /// Walks the child list and returns the first child whose pin name matches exactly, or null
        /// when none matches or there are no children.
        /// </summary>
        public Node GetChildNode(string pinName)
        {
            Node ChildNode = m_FirstChild;
            while (ChildNode != null)
            {
                if (ChildNode.m_PinName == pinName)
                {
                    break;
                }
                ChildNode = ChildNode.m_NextSibling;
            }

            if (ChildNode != null)
            {
                if (ChildNode.m_PinName == pinName)
                {
                    return ChildNode;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads value slot 0 of the native node into the cache member that fits the type. Image
        /// nodes read the package attribute and then the file name. Vector, int2 and Gaussian
        /// spectrum types, and any type not listed, leave the cache unchanged.
        /// </summary>
        public void GetOctaneApiNodeValue()
        {
            if (m_NullNode == true)
            {
                return;
            }

            if (m_OctaneApiNode == IntPtr.Zero)
            {
                MessageBox.Show("Error in GetOctaneApiNodeValue - null Octane node for pin node " + m_PinName);
                return;
            }

            switch (m_OctaneApiNodeType)
            {

                // octane float values

                case OctaneNodeType.NODETYPE_FLOAT:
                case OctaneNodeType.NODETYPE_FLOATTEXTURE:
                case OctaneNodeType.NODETYPE_TEXTURE_RGBSPECTRUM:
                    OctaneWrapper.GetFloat4Param(m_OctaneApiNode, 0, ref m_NodeValueFloat4);
                    break;

                // octane int values

                case OctaneNodeType.NODETYPE_INT:
                case OctaneNodeType.NODETYPE_BOOL:
                case OctaneNodeType.NODETYPE_INT2RESOLUTION:
                case OctaneNodeType.NODETYPE_LISTINT:
                    OctaneWrapper.GetInt3Param(m_OctaneApiNode, 0, ref m_NodeValueInt3);
                    break;

                // string values

                case OctaneNodeType.NODETYPE_TEXTURE_IMAGE:
                case OctaneNodeType.NODETYPE_TEXTURE_ALPHAIMAGE:
                case OctaneNodeType.NODETYPE_TEXTURE_FLOATIMAGE:
                    m_Package = OctaneWrapper.GetStringAttribute(m_OctaneApiNode, A_PACKAGE);
                    m_NodeValueString = OctaneWrapper.GetStringAttribute(m_OctaneApiNode, A_FILENAME);
                    break;

                // get nothing for these

                case OctaneNodeType.NODETYPE_FLOAT2:
                case OctaneNodeType.NODETYPE_FLOAT3:
                case OctaneNodeType.NODETYPE_INT2:
                case OctaneNodeType.NODETYPE_TEXTURE_GAUSSIANSPECTRUM:
                    break;
            }
        }

        /// <summary>
        /// Applies the sRGB transfer function to x, y and z separately. Values up to 0.0031308 are
        /// multiplied by 12.92, larger ones use 1.055 * v^(1/2.4) - 0.055. Example: linear 0.5
        /// gives 1.055 * 0.7492 - 0.055 = 0.7354, about 187 of 255. The returned w is always 0.
        /// </summary>
        public static Float4 ConvertLinearToRgb(Float4 color)
        {
            float x, y, z;
            float offset = 0.055f;

            float a = color.x;
            float b = color.y;
            float c = color.z;

            if (a <= 0.0031308f)
            {
                x = a * 12.92f;
            }
            else
            {
                x = (1.0f + offset) * (float)Math.Pow((double)a, 1.0f / 2.4f) - offset;
            }

            if (b <= 0.0031308f)
            {
                y = b * 12.92f;
            }
            else
            {
                y = (1.0f + offset) * (float)Math.Pow((double)b, 1.0f / 2.4f) - offset;
            }

            if (c <= 0.0031308f)
            {
                z = c * 12.92f;
            }
            else
            {
                z = (1.0f + offset) * (float)Math.Pow((double)c, 1.0f / 2.4f) - offset;
            }
            Float4 toReturn = new Float4(x, y, z, 0);

            return toReturn;
        }

        /// <summary>
        /// Inverse of ConvertLinearToRgb per channel. Values up to 0.04045 are divided by 12.92,
        /// larger ones use ((v + 0.055) / 1.055)^2.4. Example: 0.7354 gives 0.7492^2.4 = 0.5. The
        /// returned w is always 0.
        /// </summary>
        public static Float4 ConvertRgbToLinear(Float4 rgb)
        {
            float x, y, z;
            float offset = 0.055f;

            float a = rgb.x;
            float b = rgb.y;
            float c = rgb.z;

            if (a <= 0.04045f)
            {
                x = a * (1.0f / 12.92f);
            }
            else
            {
                float temp = (a + offset) * (1.0f / (1 + offset));
                x = (float)Math.Pow((double)temp, 2.4f);
            }

            if (b <= 0.04045f)
            {
                y = b * (1.0f / 12.92f);
            }
            else
            {
                float temp = (b + offset) * (1.0f / (1 + offset));
                y = (float)Math.Pow((double)temp, 2.4f);
            }

            if (c <= 0.04045f)
            {
                z = c * (1.0f / 12.92f);
            }
            else
            {
                float temp = (c + offset) * (1.0f / (1 + offset));
                z = (float)Math.Pow((double)temp, 2.4f);
            }
            Float4 toReturn = new Float4(x, y, z, 0);

            return toReturn;
        }

        /// <summary>
        /// Writes the cached value to slot 0 of the native node (or both string attributes for
        /// images), using the same type groups as GetOctaneApiNodeValue.
        /// </summary>
        public void SetOctaneApiNodeValue()
        {
            if (m_NullNode == true)
            {
                return;
            }

            if (m_OctaneApiNode == IntPtr.Zero)
            {
                MessageBox.Show("Error in SetOctaneApiNodeValue - null Octane node for pin node " + m_PinName);
                return;
            }

            bool IsScaleOfAThinLensCamera = false;

            // The thin-lens camera's "scale" pin and emission-null nodes are never written;
            // CreateOctaneApiNode returns early for the same two cases and gives them no native
            // node.
            if (m_Parent != null &&
                m_Parent.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_THINLENSCAMERA &&
                m_PinName == "scale")
            {
                IsScaleOfAThinLensCamera = true;
            }

            if (IsScaleOfAThinLensCamera == true)
            {
                return;
            }

            if (m_OctaneApiNodeType == OctaneNodeType.NODETYPE_EMISSION_NULL)
            {
                return;
            }

            switch (m_OctaneApiNodeType)
            {

                // octane float values

                case OctaneNodeType.NODETYPE_FLOAT:
                case OctaneNodeType.NODETYPE_FLOATTEXTURE:
                case OctaneNodeType.NODETYPE_TEXTURE_RGBSPECTRUM:
                    OctaneWrapper.SetFloat4Param(m_OctaneApiNode, 0, m_NodeValueFloat4);
                    break;

                // octane int values

                case OctaneNodeType.NODETYPE_INT:
                case OctaneNodeType.NODETYPE_BOOL:
                case OctaneNodeType.NODETYPE_INT2RESOLUTION:
                case OctaneNodeType.NODETYPE_LISTINT:
                    OctaneWrapper.SetInt3Param(m_OctaneApiNode, 0, m_NodeValueInt3);
                    break;

                // string values

                case OctaneNodeType.NODETYPE_TEXTURE_IMAGE:
                case OctaneNodeType.NODETYPE_TEXTURE_ALPHAIMAGE:
                case OctaneNodeType.NODETYPE_TEXTURE_FLOATIMAGE:
                    OctaneWrapper.SetStringAttribute(m_OctaneApiNode, A_PACKAGE, m_Package);
                    OctaneWrapper.SetStringAttribute(m_OctaneApiNode, A_FILENAME, m_NodeValueString);
                    break;

                // set nothing for these

                case OctaneNodeType.NODETYPE_FLOAT2:
                case OctaneNodeType.NODETYPE_FLOAT3:
                case OctaneNodeType.NODETYPE_INT2:
                case OctaneNodeType.NODETYPE_TEXTURE_GAUSSIANSPECTRUM:
                    break;
            }
        }

        /// <summary>
        /// Builds the value caption shown after the pin name in the tree. Examples: bool x=0 gives
        /// "Disabled", a two-component int 640/480 gives "640 x 480", and linear grey 0.5 gives
        /// "187/187/187". Types not listed give "N/A".
        /// </summary>
        private string ParamToString()
        {
            string Str = "";
            switch (m_OctaneApiNodeType)
            {
                case OctaneNodeType.NODETYPE_BOOL:
                    {
                        if (m_NodeValueInt3.x != 0)
                        {
                            Str = "Enabled";
                        }
                        else
                        {
                            Str = "Disabled";
                        }
                        break;
                    }
                case OctaneNodeType.NODETYPE_LISTINT:
                    {
                        // The caption list is chosen by pin name; a list-int pin whose name
                        // matches none of these branches gets an empty caption.
                        if (m_PinName == "GI_mode")
                        {
                            Str = GiModes[m_NodeValueInt3.x];
                        }
                        else if (m_PinName == "type")
                        {
                            Str = InfoChannelKernelTypes[m_NodeValueInt3.x];
                        }
                        else if (m_PinName == "model")
                        {
                            Str = DaylightModels[m_NodeValueInt3.x];
                        }
                        else if (m_PinName == "cameramode")
                        {
                            Str = CameraModes[m_NodeValueInt3.x];
                        }
                        else if (m_PinName == "rotationOrder")
                        {
                            Str = RotationOrders[m_NodeValueInt3.x];
                        }
                        else if (m_PinName == "positionType")
                        {
                            // The three dictionary-backed pins look the stored value up as a key
                            // rather than as a position.
                            Str = PositionTypes[m_NodeValueInt3.x];
                        }
                        else if (m_PinName == "levelOfDetail")
                        {
                            Str = LevelOfDetails[m_NodeValueInt3.x];
                        }
                        else if (m_PinName == "stereoMode")
                        {
                            Str = StereoModes[m_NodeValueInt3.x];
                        }
                        else if (m_PinName == "stereoOutput")
                        {
                            Str = StereoOutputs[m_NodeValueInt3.x];
                        }
                        else if (m_PinName == "noiseType")
                        {
                            Str = NoiseTypes[m_NodeValueInt3.x];
                        }
                        else if (m_PinName == "borderMode")
                        {
                            Str = BorderModes[m_NodeValueInt3.x];
                        }
                        else if (m_PinName == "response")
                        {
                            // Unknown response codes fall back to "Not Set" here, while the
                            // NODETYPE_CAMERARESPONSEDIST case below indexes ResponseCodes
                            // directly.
                            if (OctaneWrapper.ResponseCodes.ContainsKey(m_NodeValueInt3.x))
                            {
                                Str = OctaneWrapper.ResponseCodes[m_NodeValueInt3.x];
                            }
                            else
                            {
                                Str = "Not Set";
                            }
                        }

                        break;
                    }

                case OctaneNodeType.NODETYPE_INT:
                    {
                        if (m_PinInfo.mComponentCount == 1)
                        {
                            Str = m_NodeValueInt3.x.ToString();
                        }
                        else
                        {
                            Str = m_NodeValueInt3.x.ToString() + " x " + m_NodeValueInt3.y.ToString();
                        }
                        break;
                    }

                case OctaneNodeType.NODETYPE_CAMERARESPONSEDIST:
                    Str = OctaneWrapper.ResponseCodes[m_NodeValueInt3.x];

                    break;

                case OctaneNodeType.NODETYPE_INT2:
                case OctaneNodeType.NODETYPE_INT2RESOLUTION:
                    {
                        Str = m_NodeValueInt3.x.ToString() + " x " + m_NodeValueInt3.y.ToString();
                        break;
                    }
                // Shows one, two or three components according to the pin's component count,
                // formatted with m_FloatFormat, for example "1.5, 2".
                case OctaneNodeType.NODETYPE_FLOAT:
                    {
                        if (m_PinInfo.mComponentCount == 1)
                        {
                            Str = m_NodeValueFloat4.x.ToString(m_FloatFormat);
                        }
                        else if (m_PinInfo.mComponentCount == 2)
                        {
                            Str = m_NodeValueFloat4.x.ToString(m_FloatFormat) + ", " + m_NodeValueFloat4.y.ToString(m_FloatFormat);
                        }
                        else
                        {
                            Str = m_NodeValueFloat4.x.ToString(m_FloatFormat) + ", " + m_NodeValueFloat4.y.ToString(m_FloatFormat) + ", " + m_NodeValueFloat4.z.ToString(m_FloatFormat);
                        }
                        break;
                    }

                case OctaneNodeType.NODETYPE_FLOATTEXTURE:
                    {
                        // These cases format with the current culture, so their decimal separator
                        // can differ from the NODETYPE_FLOAT case above.
                        Str = m_NodeValueFloat4.x.ToString();
                        break;
                    }
                case OctaneNodeType.NODETYPE_FLOAT2:
                    {
                        Str = m_NodeValueFloat4.x.ToString() + ", " + m_NodeValueFloat4.y.ToString();
                        break;
                    }
                case OctaneNodeType.NODETYPE_TEXTURE_RGBSPECTRUM:
                    {
                        // The cached colour is linear; converting to sRGB first makes the caption
                        // match the colour button and dialog. The 0..1 values are scaled by 255
                        // and truncated.
                        Float4 col = ConvertLinearToRgb(m_NodeValueFloat4);
                        Str = ((int)(col.x * 255.0)).ToString() + "/" + ((int)(col.y * 255)).ToString() + "/" + ((int)(col.z * 255)).ToString();
                        break;
                    }
                case OctaneNodeType.NODETYPE_FLOAT3:
                    {
                        Str = m_NodeValueFloat4.x.ToString() + ", " + m_NodeValueFloat4.y.ToString() + ", " + m_NodeValueFloat4.z.ToString();
                        break;
                    }
                case OctaneNodeType.NODETYPE_TEXTURE_IMAGE:
                case OctaneNodeType.NODETYPE_TEXTURE_ALPHAIMAGE:
                case OctaneNodeType.NODETYPE_TEXTURE_FLOATIMAGE:
                    {
                        Str = m_NodeValueString;

                        // Keeps only the text after the last backslash, for example
                        // "C:\maps\wood.png" becomes "maps\wood.png" and then "wood.png". Forward
                        // slashes are not treated as separators.
                        while (Str.Contains("\\"))
                        {
                            Str = Str.Substring(Str.IndexOf("\\") + 1);
                        }

                        break;
                    }
                default:
                    {
                        Str = "N/A";
                        break;
                    }
            }
            return Str;
        }

        /// <summary>
        /// Sets the tree caption. The base text is the pin name, or the pin's full name when the
        /// pin info has one. Value-holding types add " : " and the ParamToString text. Other types
        /// add their display name from column 2 in brackets, or "Not Connected" for a null node.
        /// </summary>
        public void SetTreeItemText()
        {
            if (m_TreeNode == null)
            {
                return;
            }

            string Str = "";

            Str = m_PinName;

            // Names longer than one character get underscores replaced by spaces and the first
            // character capitalised, so "GI_mode" becomes "GI mode" and "rayepsilon" becomes
            // "Rayepsilon".
            if (Str.Length > 1)
            {
                Str = Str.Replace("_", " ");
                Str = Str.ToUpper()[0] + Str.Substring(1);
            }

            if (m_PinInfo.mFullPinName != null && m_PinInfo.mFullPinName != "")
            {
                Str = m_PinInfo.mFullPinName;
            }

            if (m_OctaneApiNodeType != OctaneNodeType.NODETYPE_TEXTURE_RGBSPECTRUM &&
                m_OctaneApiNodeType != OctaneNodeType.NODETYPE_FLOAT &&
                m_OctaneApiNodeType != OctaneNodeType.NODETYPE_FLOATTEXTURE &&
                m_OctaneApiNodeType != OctaneNodeType.NODETYPE_TEXTURE_RGBSPECTRUM &&
                m_OctaneApiNodeType != OctaneNodeType.NODETYPE_BOOL &&
                m_OctaneApiNodeType != OctaneNodeType.NODETYPE_INT &&
                m_OctaneApiNodeType != OctaneNodeType.NODETYPE_LISTINT &&
                m_OctaneApiNodeType != OctaneNodeType.NODETYPE_INT2RESOLUTION &&
                m_OctaneApiNodeType != OctaneNodeType.NODETYPE_TEXTURE_ALPHAIMAGE &&
                m_OctaneApiNodeType != OctaneNodeType.NODETYPE_TEXTURE_FLOATIMAGE &&
                m_OctaneApiNodeType != OctaneNodeType.NODETYPE_TEXTURE_IMAGE)
            {
                Str += "  [";
                if (m_NullNode == true)
                {
                    Str += NOT_CONNECTED_STRING;
                }
                else
                {
                    Str += OctaneWrapper.ApiNodeTypesStr[(int)m_OctaneApiNodeType, 2];
                }
                Str += "] ";
            }
            else
            {
                Str += " : ";
                Str += ParamToString();
            }

            m_TreeNode.Text = Str;
        }

        /// <summary>
        /// Zeroes the handle on this node and every descendant. Nothing here calls into the
        /// wrapper; the managed tree simply stops referring to native nodes, and later pushes are
        /// skipped or reported as errors.
        /// </summary>
        public void ClearAllOctaneApiNodeReferences()
        {
            m_OctaneApiNode = IntPtr.Zero;
            Node ChildNode = m_FirstChild;
            while (ChildNode != null)
            {
                ChildNode.ClearAllOctaneApiNodeReferences();
                ChildNode = ChildNode.m_NextSibling;
            }
        }

        

        /// <summary>
        /// Stores the view and removes all its nodes; FillTreeView calls this only for a root.
        /// </summary>
        private void ClearTreeView(TreeView treeView)
        {
            m_TreeView = treeView;
            m_TreeView.Nodes.Clear();
        }

        /// <summary>
        /// Two pins are excluded from tree display, native creation, serialization and loading: the
        /// render target's "mesh" pin and the thin-lens camera's "scale" pin. A node with no parent
        /// is always saveable.
        /// </summary>
        private bool IsSaveablePin()
        {
            return IsSaveablePin(m_PinName, m_Parent);
        }

        private static bool IsSaveablePin(String pinName, Node parent)
        {
            if (parent != null)
            {
                if(pinName == "mesh" && parent.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_RENDER_TARGET)
                {
                    return false;
                }
                if(pinName == "scale" && parent.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_THINLENSCAMERA)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds this node and its saveable descendants to the view, depth-first. A root clears the
        /// view first; a child is added under its parent's tree node, so the parent must have been
        /// filled before any of its children.
        /// </summary>
        public void FillTreeView(TreeView treeView)
        {
            m_TreeView = treeView;

            m_TreeNode = new TreeNode(m_PinName);
            // The icon index comes from OctaneWrapper.m_NodeIcon, keyed by node type; the same
            // index is used when the node is selected.
            m_TreeNode.ImageIndex = OctaneWrapper.m_NodeIcon[m_OctaneApiNodeType];
            m_TreeNode.SelectedImageIndex = OctaneWrapper.m_NodeIcon[m_OctaneApiNodeType];

            if (m_Parent == null)
            {
                ClearTreeView(treeView);
                treeView.Nodes.Add(m_TreeNode);
            }
            else
            {
                m_Parent.m_TreeNode.Nodes.Add(m_TreeNode);
            }

            SetTreeItemText();

            // The Tag back-reference lets tree selection and paste code get from a TreeNode to its
            // Node.
            m_TreeNode.Tag = this;

            Node ChildNode = m_FirstChild;
            while (ChildNode != null)
            {
                if (ChildNode.IsSaveablePin())
                {
                    ChildNode.FillTreeView(treeView);
                }
                ChildNode = ChildNode.m_NextSibling;
            }
            // Only the root call expands everything and scrolls to the top, after the whole
            // subtree has been added.
            if (m_Parent == null)
            {
                treeView.ExpandAll();
                treeView.TopNode = treeView.Nodes[0];
            }
        }

        /// <summary>
        /// Returns true only for pins that may be left empty, decided by the parent's category in
        /// column 1. For a "Material" parent these are emission, transmission, bump, normal, film
        /// width, film index, medium and displacement. "Displacement" and "Environment" parents
        /// allow "texture", and a "Medium" parent allows "emission".
        /// </summary>
        private bool CanBeDisconnected()
        {
            if (m_Parent != null)
            {
                if (OctaneWrapper.ApiNodeTypesStr[(int)m_Parent.m_OctaneApiNodeType, 1] == "Material")
                {
                    if (m_PinName == "emission" ||
                        m_PinName == "transmission" ||
                        m_PinName == "bump" ||
                        m_PinName == "normal" ||
                        m_PinName == "filmwidth" ||
                        m_PinName == "filmindex" ||
                        m_PinName == "medium")
                    {
                        return true;
                    }
                }
                if (OctaneWrapper.ApiNodeTypesStr[(int)m_Parent.m_OctaneApiNodeType, 1] == "Material" &&
                    m_PinName == "displacement")
                {
                    return true;
                }
                if (OctaneWrapper.ApiNodeTypesStr[(int)m_Parent.m_OctaneApiNodeType, 1] == "Displacement" &&
                    m_PinName == "texture")
                {
                    return true;
                }
                if (OctaneWrapper.ApiNodeTypesStr[(int)m_Parent.m_OctaneApiNodeType, 1] == "Environment" &&
                    m_PinName == "texture")
                {
                    return true;
                }
                if (OctaneWrapper.ApiNodeTypesStr[(int)m_Parent.m_OctaneApiNodeType, 1] == "Medium" &&
                    m_PinName == "emission")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills the node type combo box with the types the user may switch this pin to.
        /// ChangeNodeType then acts on the chosen display name through the setup form's handler.
        /// </summary>
        private void PopulateNodeTypeComboBox()
        {
            // Special case for NULL node
            if (m_NullNode == true)
            {
                // A null node has no type of its own, so the category comes from the pin type. For
                // a texture pin the list is "Not Connected" plus every row whose category is
                // "Texture". An unknown type with no matching pin type shows a disabled "Not
                // Connected" entry instead.
                short n = 0;
                string nodeTypeStr = "";
                if (m_PinInfo.mType == PinType.PINTYPE_EMISSION)
                {
                    nodeTypeStr = "Emission";
                }
                else if (m_PinInfo.mType == PinType.PINTYPE_TEXTURE)
                {
                    nodeTypeStr = "Texture";
                }
                else if (m_PinInfo.mType == PinType.PINTYPE_FLOAT)
                {
                    nodeTypeStr = "Float";
                }
                else if (m_PinInfo.mType == PinType.PINTYPE_MEDIUM)
                {
                    nodeTypeStr = "Medium";
                }
                else if (m_PinInfo.mType == PinType.PINTYPE_DISPLACEMENT)
                {
                    nodeTypeStr = "Displacement";
                }
                else if (m_OctaneApiNodeType == OctaneNodeType.NODETYPE_UNKNOWN)
                {
                    m_NodeEditCtrl_NodeTypeComboBox.Items.Add(NOT_CONNECTED_STRING);
                    m_NodeEditCtrl_NodeTypeComboBox.SelectedText = NOT_CONNECTED_STRING;
                    m_NodeEditCtrl_NodeTypeComboBox.Enabled = false;
                    return;
                }
                else
                {
                    MessageBox.Show("Error in PopulateNodeTypeComboBox : Cannot determining node category");
                    return;
                }

                m_NodeEditCtrl_NodeTypeComboBox.Items.Add(NOT_CONNECTED_STRING);
                // Scans the type table row by row until the "end" sentinel in column 0; the row
                // index n equals the node type number.
                while (OctaneWrapper.ApiNodeTypesStr[n, 0] != "end")
                {
                    if (OctaneWrapper.ApiNodeTypesStr[n, 1] == nodeTypeStr)
                    {
                        m_NodeEditCtrl_NodeTypeComboBox.Items.Add(OctaneWrapper.ApiNodeTypesStr[n, 2]);
                    }
                    n++;
                }
                m_NodeEditCtrl_NodeTypeComboBox.SelectedItem = NOT_CONNECTED_STRING;
                return;
            }

            // Normal case
            short m = 0;
            // Lists every row that shares the current type's category, after the filters below.
            // The combo box is sorted, so the order of rows here does not set the display order.
            while (OctaneWrapper.ApiNodeTypesStr[m, 0] != "end")
            {
                if (OctaneWrapper.ApiNodeTypesStr[m, 1] == OctaneWrapper.ApiNodeTypesStr[(int)m_OctaneApiNodeType, 1])
                { 
                    // Resolution pins offer only the resolution type. List-int pins offer only the
                    // list-int type, and no other pin offers it. A render target lists only the
                    // NT_CAM row, and that row appears for no other type.
                    if (m_OctaneApiNodeType == OctaneNodeType.NODETYPE_INT2RESOLUTION && m != (short)OctaneNodeType.NODETYPE_INT2RESOLUTION)
                    {
                        m++;
                        continue;
                    }

                    if(m_OctaneApiNodeType == OctaneNodeType.NODETYPE_LISTINT && m != (short)OctaneNodeType.NODETYPE_LISTINT)
                    {
                        m++;
                        continue;
                    }
                    if (m_OctaneApiNodeType != OctaneNodeType.NODETYPE_LISTINT && m == (short)OctaneNodeType.NODETYPE_LISTINT)
                    {
                        m++;
                        continue;
                    }

                    if(m_OctaneApiNodeType == OctaneNodeType.NODETYPE_RENDER_TARGET &&
                        m != (short)OctaneNodeType.NT_CAM)
                    {
                        m++;
                        continue;
                    }
                    if(m_OctaneApiNodeType != OctaneNodeType.NODETYPE_RENDER_TARGET &&
                        m == (short)OctaneNodeType.NT_CAM)
                    {
                        m++;
                        continue;
                    }
                     

                    // Vector types are offered only when the pin has enough components: FLOAT2
                    // needs at least 2 for float pins, FLOAT3 needs at least 3, and
                    // single-component int pins lose the INT2 and resolution rows.
                    if (m_PinInfo.mType == PinType.PINTYPE_FLOAT &&
                        m_PinInfo.mComponentCount < 2 &&
                        m == (short)OctaneNodeType.NODETYPE_FLOAT2)
                    {
                        m++;
                        continue;
                    }
                    if (m_PinInfo.mComponentCount < 3 &&
                        m == (short)OctaneNodeType.NODETYPE_FLOAT3)
                    {
                        m++;
                        continue;
                    }

                    if (m_PinInfo.mType == PinType.PINTYPE_INT &&
                        m_PinInfo.mComponentCount < 2)
                    {
                        if (m == (short)OctaneNodeType.NODETYPE_INT2 || m == (short)OctaneNodeType.NODETYPE_INT2RESOLUTION)
                        {
                            m++;
                            continue;
                        }
                    }

                    m_NodeEditCtrl_NodeTypeComboBox.Items.Add(OctaneWrapper.ApiNodeTypesStr[m, 2]);
                }
                m++;
            }
            // The disconnect entry comes after the type scan, so it is only present for pins that
            // CanBeDisconnected allows.
            if (CanBeDisconnected())
            {
                m_NodeEditCtrl_NodeTypeComboBox.Items.Add(DELETE_NODE_STRING);
            }
            // Selects the current type by its display name. If the name is not in the list,
            // FindStringExact returns -1 and the combo box shows no selection.
            int index = m_NodeEditCtrl_NodeTypeComboBox.FindStringExact(OctaneWrapper.ApiNodeTypesStr[(int)m_OctaneApiNodeType, 2]);
            m_NodeEditCtrl_NodeTypeComboBox.SelectedIndex = index;

            // With one entry or none there is nothing to switch to, so the control is disabled.
            if (m_NodeEditCtrl_NodeTypeComboBox.Items.Count < 2)
            {
                m_NodeEditCtrl_NodeTypeComboBox.Enabled = false;
            }
        }

        /// <summary>
        /// Asks RenderManager to apply a change. A restart is forced when the parent is a camera
        /// imager or post-processing node, or when this is the "maxsamples" pin of any "Kernel"
        /// category node.
        /// </summary>
        public void UpdateWithoutRestarting()
        {
            bool forceRestart = false;

            if (m_Parent != null)
            {
                if (m_Parent.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_CAMERAIMAGER ||
                    m_Parent.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_POSTPROCESSING)
                {
                    forceRestart = true;
                }

                String parentNodeCategory = OctaneWrapper.ApiNodeTypesStr[(int)m_Parent.m_OctaneApiNodeType, 1];
                if(parentNodeCategory == "Kernel" &&
                    m_PinName == "maxsamples")
                {
                    forceRestart = true;
                }
            }

            RenderManager.UpdateChangeManager(forceRestart);
        }

        /// <summary>
        /// Handles typing in a float text box. It parses the text, keeps it only inside the pin's
        /// range, keeps locked scale proportions, pushes changed values to the native node, and
        /// resyncs the slider and tree caption. Slider drags reach here too, because
        /// Trackbar_ValueChanged writes the text box.
        /// </summary>
        private void FloatField_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (m_IgnoreTextChangedEvent == true)
                {
                    return;
                }

                TextBox activeField = sender as TextBox;
                if (activeField == null)
                {
                    MessageBox.Show("Error Validating Float Field - no textbox found");
                    return;
                }

                try
                {
                    Float4 oldnodeValueFloat4 = m_NodeValueFloat4;

                    // Parsing uses the current culture. A failed parse jumps to the empty catch,
                    // so half-typed text such as "-" or "" changes nothing, but the tree caption
                    // is still refreshed after the try.
                    float floatValue = float.Parse(activeField.Text);
                    // Values outside [minValue, mMaxValue] are not stored. The code still reaches
                    // SetSliderValue, which clamps the slider to its end; the text box keeps what
                    // was typed.
                    float minValue = m_PinInfo.mMinValue;
                    // The "rayepsilon" pin accepts values down to 0 whatever minimum the pin info
                    // reports.
                    if (m_PinName == "rayepsilon")
                    {
                        minValue = 0;
                    }

                    // Lock sliders functionality
                    if (floatValue >= minValue && floatValue <= m_PinInfo.mMaxValue)
                    {
                        // X
                        if (activeField.Equals(m_NodeEditCtrl_TextBox1) == true)
                        {
                            // The edited box is found by reference: box 1 is x, box 2 is y and box
                            // 3 is z.
                            m_NodeValueFloat4.x = floatValue;

                            if (m_NodeEditCtrl_ScaleSliderLockButton != null)
                            {
                                if (UiManager.Configuration.ScaleSlidersLocked == true)
                                {
                                    // The next writes to the other boxes would raise TextChanged;
                                    // the flag makes those nested calls return at once.
                                    m_IgnoreTextChangedEvent = true;

                                    // With x=2, y=4, z=1 captured when the lock was set, the
                                    // ratios are 2 and 0.5; typing x=3 sets y=6 and z=1.5.
                                    m_NodeValueFloat4.y = m_NodeValueFloat4.x * m_Slider21Ratio;
                                    m_NodeEditCtrl_TextBox2.Text = FormatFloatText(m_NodeValueFloat4.y);
                                    TrackBar ctrl2 = (TrackBar)m_NodeEditCtrl_TextBox2.Tag;
                                    SetSliderValue(ctrl2);
                                    
                                    m_NodeValueFloat4.z = m_NodeValueFloat4.x * m_Slider31Ratio;
                                    m_NodeEditCtrl_TextBox3.Text = FormatFloatText(m_NodeValueFloat4.z);
                                    TrackBar ctrl3 = (TrackBar)m_NodeEditCtrl_TextBox3.Tag;
                                    SetSliderValue(ctrl3);

                                    m_IgnoreTextChangedEvent = false;
                                }
                            }
                        }
                        // Y
                        else if (activeField.Equals(m_NodeEditCtrl_TextBox2) == true)
                        {
                            m_NodeValueFloat4.y = floatValue;

                            if (m_NodeEditCtrl_ScaleSliderLockButton != null)
                            {
                                if (UiManager.Configuration.ScaleSlidersLocked == true)
                                {
                                    m_IgnoreTextChangedEvent = true;

                                    // Editing y goes back to x first: with ratios 2 and 0.5,
                                    // typing y=8 sets x=4 and then z=2.
                                    m_NodeValueFloat4.x = m_NodeValueFloat4.y / m_Slider21Ratio;
                                    m_NodeEditCtrl_TextBox1.Text = FormatFloatText(m_NodeValueFloat4.x);
                                    TrackBar ctrl1 = (TrackBar)m_NodeEditCtrl_TextBox1.Tag;
                                    SetSliderValue(ctrl1);
                                    
                                    m_NodeValueFloat4.z = m_NodeValueFloat4.x * m_Slider31Ratio;
                                    m_NodeEditCtrl_TextBox3.Text = FormatFloatText(m_NodeValueFloat4.z);
                                    TrackBar ctrl3 = (TrackBar)m_NodeEditCtrl_TextBox3.Tag;
                                    SetSliderValue(ctrl3);

                                    m_IgnoreTextChangedEvent = false;
                                }
                            }
                        }
                        // Z
                        else if (activeField.Equals(m_NodeEditCtrl_TextBox3) == true)
                        {
                            m_NodeValueFloat4.z = floatValue;

                            if (m_NodeEditCtrl_ScaleSliderLockButton != null)
                            {
                                if (UiManager.Configuration.ScaleSlidersLocked == true)
                                {
                                    m_IgnoreTextChangedEvent = true;

                                    // Editing z likewise derives x from z / m_Slider31Ratio, then
                                    // y from the new x.
                                    m_NodeValueFloat4.x = m_NodeValueFloat4.z / m_Slider31Ratio;
                                    m_NodeEditCtrl_TextBox1.Text = FormatFloatText(m_NodeValueFloat4.x);
                                    TrackBar ctrl1 = (TrackBar)m_NodeEditCtrl_TextBox1.Tag;
                                    SetSliderValue(ctrl1);

                                    m_NodeValueFloat4.y = m_NodeValueFloat4.x * m_Slider21Ratio;
                                    m_NodeEditCtrl_TextBox2.Text = FormatFloatText(m_NodeValueFloat4.y);
                                    TrackBar ctrl2 = (TrackBar)m_NodeEditCtrl_TextBox2.Tag;
                                    SetSliderValue(ctrl2);

                                    m_IgnoreTextChangedEvent = false;
                                }
                            }
                        }
                    }

                    // The native node is written and the renderer told only when a component
                    // actually changed, so a parse that gives the same value triggers no update.
                    if (m_OctaneApiNode != IntPtr.Zero)
                    {
                        if (oldnodeValueFloat4.x != m_NodeValueFloat4.x ||
                            oldnodeValueFloat4.y != m_NodeValueFloat4.y ||
                            oldnodeValueFloat4.z != m_NodeValueFloat4.z)
                        {
                            SetOctaneApiNodeValue();
                            UpdateWithoutRestarting();
                        }
                    }

                    SetChangedFlag();

                    // Moves the edited box's own slider to match the text, through SetSliderValue,
                    // which suppresses the slider's event.
                    TrackBar trackBar = (TrackBar)activeField.Tag;
                    SetSliderValue(trackBar);
                }
                catch
                {

                }

                SetTreeItemText();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("FloatField_TextChanged", ex);
            }
        }

        /// <summary>
        /// Int counterpart of FloatField_TextChanged. The pin range is cast to int before
        /// comparing, and a locked resolution keeps its aspect ratio between x and y.
        /// </summary>
        private void IntField_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (m_IgnoreTextChangedEvent == true)
                {
                    return;
                }

                TextBox activeField = sender as TextBox;
                if (activeField == null)
                {
                    MessageBox.Show("Error Validating Int Field - no textbox found");
                    return;
                }

                try
                {
                    Int3 oldnodeValueInt = m_NodeValueInt3;

                    // A failed parse goes to the empty catch as in the float handler; values such
                    // as "12.5" are rejected by int.Parse and leave the value unchanged.
                    int intValue = int.Parse(activeField.Text);
                    if (intValue >= (int)m_PinInfo.mMinValue &&
                        intValue <= (int)m_PinInfo.mMaxValue)
                    {
                        if (activeField.Equals(m_NodeEditCtrl_TextBox1) == true)
                        {
                            m_NodeValueInt3.x = intValue;

                            // Resolution locked functionality
                            if (m_OctaneApiNodeType == OctaneNodeType.NODETYPE_INT2RESOLUTION &&
                                UiManager.IsResolutionLocked() == true &&
                                m_NodeEditCtrl_LockAspectRatioCheckBox.Checked == true)
                            {
                                // Need to keep aspect ratio
                                m_NodeValueInt3.y = (int)(intValue / m_ResolutionLockAspectRatio);
                                m_IgnoreTextChangedEvent = true;

                                m_NodeEditCtrl_TextBox2.Text = m_NodeValueInt3.y.ToString();

                                TrackBar ctrl = (TrackBar)m_NodeEditCtrl_TextBox2.Tag;
                                SetSliderValue(ctrl);

                                m_IgnoreTextChangedEvent = false;
                            }
                        }
                        else if (activeField.Equals(m_NodeEditCtrl_TextBox2) == true)
                        {
                            m_NodeValueInt3.y = intValue;

                            // Resolution locked functionality
                            if (m_OctaneApiNodeType == OctaneNodeType.NODETYPE_INT2RESOLUTION &&
                                UiManager.IsResolutionLocked() == true &&
                                m_NodeEditCtrl_LockAspectRatioCheckBox.Checked == true)
                            {
                                // Need to keep aspect ratio
                                m_NodeValueInt3.x = (int)(intValue * m_ResolutionLockAspectRatio);
                                m_IgnoreTextChangedEvent = true;

                                m_NodeEditCtrl_TextBox1.Text = m_NodeValueInt3.x.ToString();

                                TrackBar ctrl = (TrackBar)m_NodeEditCtrl_TextBox1.Tag;
                                SetSliderValue(ctrl);

                                m_IgnoreTextChangedEvent = false;
                            }
                        }
                        else if (activeField.Equals(m_NodeEditCtrl_TextBox3) == true)
                        {
                            // The third component has no lock and no partner box update.
                            m_NodeValueInt3.z = intValue;
                        }
                    }

                    if (m_OctaneApiNode != IntPtr.Zero)
                    {
                        if (oldnodeValueInt.x != m_NodeValueInt3.x ||
                            oldnodeValueInt.y != m_NodeValueInt3.y ||
                            oldnodeValueInt.z != m_NodeValueInt3.z)
                        {
                            SetOctaneApiNodeValue();
                            UpdateWithoutRestarting();
                        }
                    }

                    SetChangedFlag();

                    TrackBar trackBar = (TrackBar)activeField.Tag;
                    SetSliderValue(trackBar);
                }
                catch
                {

                }

                SetTreeItemText();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("IntField_TextChanged", ex);
            }
        }

        /// <summary>
        /// Stores the check box state as 1 or 0 and pushes it. The camera monitor and render pass
        /// list are refreshed only for pins that affect them, and the tree caption changes between
        /// Enabled and Disabled.
        /// </summary>
        private void BoolField_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                m_NodeValueInt3.x = (m_NodeEditCtrl_CheckBox.Checked == true) ? 1 : 0;
                if (m_OctaneApiNode != IntPtr.Zero)
                {
                    SetOctaneApiNodeValue();

                    // Toggling "orthographic" on the node in the "camera" pin changes the view, so
                    // the camera monitor is updated before the change is applied.
                    if (m_Parent != null &&
                        m_PinName == "orthographic" &&
                        m_Parent.m_PinName == "camera")
                    {
                        RenderManager.UpdateCameraMonitor();
                    }

                    UpdateWithoutRestarting();

                    // Bools under the render passes node change which passes exist, so the
                    // viewport's pass list is rebuilt when the viewport is open.
                    if (m_Parent.m_OctaneApiNodeType == OctaneNodeType.NT_RENDER_PASSES && UiManager.IsViewportOpen())
                    {
                        UiManager.GetViewportForm().SetupRenderPassCombobox();
                    }
                }

                SetChangedFlag();

                SetTreeItemText();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("BoolField_CheckedChanged", ex);
            }
        }

        /// <summary>
        /// Lets the user pick an image file for an image texture node. A chosen file replaces any
        /// package, is pushed to the native node if it differs from the old path, and the editor is
        /// rebuilt to show the new name.
        /// </summary>
        public void LoadImageFileWithDialog()
        {
            try
            {
                string oldNodeValueString = m_NodeValueString;

                // Show file load dialog
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "Image Files|*.png;*.jpg;*.bmp;*.ies;*.tif;*.hdr;*.bmp;*.exr";
                dlg.Title = "Select an Image File";
                // The dialog opens in the folder of the current image when there is one; an empty
                // path leaves the dialog's default folder.
                if (m_NodeValueString != "")
                {
                    dlg.InitialDirectory = Path.GetDirectoryName(m_NodeValueString);
                }

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Get file name
                    m_NodeValueString = dlg.FileName;
                    // A file from disk is not in a package, so the package part is cleared before
                    // pushing.
                    m_Package = "";

                    // Reload texture map
                    if (m_OctaneApiNode != IntPtr.Zero &&
                        m_NodeValueString != oldNodeValueString)
                    {
                        // The change manager is called with false, so no restart is forced for a
                        // texture swap.
                        SetOctaneApiNodeValue();
                        RenderManager.UpdateChangeManager(false);
                    }

                    SetChangedFlag();
                    SetTreeItemText();

                    // Rebuilding only happens when the node is in a tree view, since
                    // CreateNodeEditControls refuses to run otherwise; ChangeNodeType calls this
                    // method on nodes that may not yet have a view.
                    if (m_TreeView != null)
                    {
                        CreateNodeEditControls(m_NodeEditGroupBox);
                    }
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("LoadImageFileWithDialog", ex);
            }
        }

        /// <summary>
        /// A packaged texture is replaced only after the user confirms with Yes; unpackaged
        /// textures open the file dialog directly.
        /// </summary>
        private void ImageButton_Click(object sender, EventArgs e)
        {
            if (m_Package != "")
            {
                if (MessageBox.Show("This texture is in an ORBX package.  Do you want to replace it with a texture from your file system?", "Warning",
                                    MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    LoadImageFileWithDialog();
                }
            }
            else
            {
                LoadImageFileWithDialog();
            }
        }

        /// <summary>
        /// Shows the shared lock state: red while scale sliders are locked, grey otherwise.
        /// </summary>
        private void SetScaleSliderLockButton()
        {
            if (UiManager.Configuration.ScaleSlidersLocked == true)
            {
                m_NodeEditCtrl_ScaleSliderLockButton.BackColor = Color.FromArgb(255, 0, 0);
            }
            else
            {
                m_NodeEditCtrl_ScaleSliderLockButton.BackColor = Color.FromArgb(170, 170, 170);
            }
        }

        /// <summary>
        /// Toggles the scale lock in the shared configuration and saves it, so the setting applies
        /// to every scale editor. Switching the lock on takes new y/x and z/x ratios from the
        /// current values, for example (2, 4, 1) gives 2 and 0.5.
        /// </summary>
        private void ScaleSliderLockButtonButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (UiManager.Configuration.ScaleSlidersLocked == true)
                {
                    UiManager.Configuration.ScaleSlidersLocked = false;
                }
                else
                {
                    UiManager.Configuration.ScaleSlidersLocked = true;

                    m_Slider21Ratio = m_NodeValueFloat4.y / m_NodeValueFloat4.x;
                    m_Slider31Ratio = m_NodeValueFloat4.z / m_NodeValueFloat4.x;
                }

                SetScaleSliderLockButton();

                UiManager.GetConfiguration().SaveSettings();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("ScaleSliderLockButtonButton_Click", ex);
            }
        }

        /// <summary>
        /// Opens the colour dialog on the node's colour and stores the result. The dialog works in
        /// 8-bit sRGB while the node holds linear values, so the value is converted both ways.
        /// </summary>
        private void ColorButton_Click(object sender, EventArgs e)
        {
            try
            {
                Float4 rgb = ConvertLinearToRgb(m_NodeValueFloat4);
                Float4 oldRgb = rgb;

                ColorChooser2 dlg = new ColorChooser2(this);
                // Each sRGB channel is scaled by 255 and truncated to the int that Color.FromArgb
                // expects.
                dlg.Color = System.Drawing.Color.FromArgb((int)(rgb.x * 255), (int)(rgb.y * 255), (int)(rgb.z * 255));

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    rgb.x = (float)dlg.Color.R / 255f;
                    rgb.y = (float)dlg.Color.G / 255f;
                    rgb.z = (float)dlg.Color.B / 255f;
                    // Example: a chosen channel of 187 becomes 187/255 = 0.7333 in sRGB and about
                    // 0.497 linear.
                    m_NodeValueFloat4 = ConvertRgbToLinear(rgb);

                    if (m_OctaneApiNode != IntPtr.Zero)
                    {
                        // The comparison is against the sRGB value before the dialog, so
                        // confirming the same colour pushes nothing.
                        if (rgb.x != oldRgb.x ||
                            rgb.y != oldRgb.y ||
                            rgb.z != oldRgb.z)
                        {
                            SetOctaneApiNodeValue();
                            UpdateWithoutRestarting();
                        }
                    }

                    SetChangedFlag();
                    SetTreeItemText();

                    // Rebuilding the editors repaints the colour button with the new colour.
                    CreateNodeEditControls(m_NodeEditGroupBox);
                }
                dlg.Dispose();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("ColorButton_Click", ex);
            }
        }

        /// <summary>
        /// Turns a list combo box selection into the stored int and pushes it when it differs from
        /// the current value.
        /// </summary>
        private void ListIntComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                int newIx = -1;

                // Dictionary-backed pins store a key rather than a position, so the caption is
                // looked up in the dictionary; for example "Object Space" stores 3. A caption not
                // found shows an error and stores nothing.
                if (m_PinName == "positionType")
                {
                    // Fetch the actual data from the dictionary
                    foreach (KeyValuePair<int, string> kvp in PositionTypes)
                    {
                        if (kvp.Value == (string)m_NodeEditCtrl_ListIntComboBox.SelectedItem)
                        {
                            newIx = kvp.Key;   // may be the same value, in which case we quit early
                        }
                    }

                    if (newIx == -1)
                    {
                        MessageBox.Show("Error in m_NodeEditCtrl_ListIntComboBox - string not found.");
                        return;
                    }
                }
                else if (m_PinName == "levelOfDetail")
                {
                    // Fetch the actual data from the dictionary
                    foreach (KeyValuePair<int, string> kvp in LevelOfDetails)
                    {
                        if (kvp.Value == (string)m_NodeEditCtrl_ListIntComboBox.SelectedItem)
                        {
                            newIx = kvp.Key;   // may be the same value, in which case we quit early
                        }
                    }

                    if (newIx == -1)
                    {
                        MessageBox.Show("Error in m_NodeEditCtrl_ListIntComboBox - string not found.", "Error");
                        return;
                    }
                }
                else if (m_PinName == "stereoOutput")
                {
                    // Fetch the actual data from the dictionary
                    foreach (KeyValuePair<int, string> kvp in StereoOutputs)
                    {
                        if (kvp.Value == (string)m_NodeEditCtrl_ListIntComboBox.SelectedItem)
                        {
                            newIx = kvp.Key;   // may be the same value, in which case we quit early
                        }
                    }

                    if (newIx == -1)
                    {
                        MessageBox.Show("Error in m_NodeEditCtrl_ListIntComboBox - string not found.", "Error");
                        return;
                    }
                }
                else
                {
                    // Take the newIx as the DDLs value
                    newIx = m_NodeEditCtrl_ListIntComboBox.SelectedIndex;
                }

                // Check if we're the same
                if (m_NodeValueInt3.x != newIx)
                {
                    // Only a real change is stored and pushed, so re-selecting the same entry does
                    // nothing.
                    m_NodeValueInt3.x = newIx;  // fetch the new data

                    if (m_OctaneApiNode != IntPtr.Zero)
                    {
                        SetOctaneApiNodeValue();
                        RenderManager.UpdateChangeManager(false);
                    }

                    SetTreeItemText();
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("ListIntComboBox_SelectedIndexChanged", ex);
            }
        }

        /// <summary>
        /// Maps the selected response caption back to its ResponseCodes key. An unknown caption
        /// shows an error; a changed key is stored, pushed and shown in the tree.
        /// </summary>
        private void ResponseComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {

                int newIx = -1;

                foreach (KeyValuePair<int, string> kvp in OctaneWrapper.ResponseCodes)
                {
                    if (kvp.Value == (string)m_NodeEditCtrl_ResponseComboBox.SelectedItem)
                    {
                        newIx = kvp.Key;
                        // may be the same value, in which case we quit early
                    }
                }

                if (newIx == -1)
                {
                    MessageBox.Show("Error in ReponseComboBox_SelectedIndexChanged - response not found.");
                    return;
                }

                if (m_NodeValueInt3.x != newIx)
                {
                    m_NodeValueInt3.x = newIx;  // fetch the new data

                    if (m_OctaneApiNode != IntPtr.Zero)
                    {
                        SetOctaneApiNodeValue();
                        RenderManager.UpdateChangeManager(false);
                    }

                    SetChangedFlag();
                    SetTreeItemText();
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("ResponseComboBox_SelectedIndexChanged", ex);
            }
        }

        public void SetChangedFlag()
        {
        }

        /// <summary>
        /// Adds one float row to the edit group box. From left to right the row holds the caption
        /// at x=10, the text box at x=40, the minimum label at x=80, the slider at x=136 and the
        /// maximum label after the slider; yCoord sets the row.
        /// </summary>
        private void SetupFloatField(int fieldNum, string title, int yCoord)
        {
            Label floatFieldTitle = new Label();
            floatFieldTitle.AutoSize = true;
            floatFieldTitle.Location = new System.Drawing.Point(10, yCoord);
            floatFieldTitle.Size = new System.Drawing.Size(60, 13);
            floatFieldTitle.Text = title;
            m_NodeEditGroupBox.Controls.Add(floatFieldTitle);

            TextBox floatField = new TextBox();
            floatField.AutoSize = true;
            floatField.Location = new System.Drawing.Point(40, yCoord - 2);
            floatField.Size = new System.Drawing.Size(50, 20);
            switch (fieldNum)
            {
                case 1:
                    // The text is set before the handler is attached, so filling the box does not
                    // run FloatField_TextChanged.
                    floatField.Text = FormatFloatText(m_NodeValueFloat4.x);
                    m_NodeEditCtrl_TextBox1 = floatField;
                    m_NodeEditCtrl_TextBox1.TextChanged += new EventHandler(FloatField_TextChanged);
                    break;
                case 2:
                    floatField.Text = FormatFloatText(m_NodeValueFloat4.y);
                    m_NodeEditCtrl_TextBox2 = floatField;
                    m_NodeEditCtrl_TextBox2.TextChanged += new EventHandler(FloatField_TextChanged);
                    break;
                case 3:
                    floatField.Text = FormatFloatText(m_NodeValueFloat4.z);
                    m_NodeEditCtrl_TextBox3 = floatField;
                    m_NodeEditCtrl_TextBox3.TextChanged += new EventHandler(FloatField_TextChanged);
                    break;
            }
            m_NodeEditGroupBox.Controls.Add(floatField);

            // Create track bar
            int width = m_NodeEditGroupBox.Width;
            // The slider takes the group box width less 195 pixels of fixed columns, but never
            // less than 50: a 300-pixel box gives 105, a 200-pixel box gives 50.
            int trackbarWidth = Math.Max(50, width - 195);

            TrackBar trackBar = new TrackBar();
            trackBar.AutoSize = false;
            trackBar.Location = new System.Drawing.Point(136, yCoord);
            trackBar.Size = new System.Drawing.Size(trackbarWidth, 15);
            trackBar.Maximum = m_SliderMaxValue;
            trackBar.TickStyle = TickStyle.None;
            trackBar.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
            trackBar.ValueChanged += Trackbar_ValueChanged;
            switch (fieldNum)
            {
                case 1:
                    // Text box and slider point at each other through Tag, which is how
                    // SetSliderValue and Trackbar_ValueChanged find the partner control.
                    trackBar.Tag = m_NodeEditCtrl_TextBox1;
                    m_NodeEditCtrl_TextBox1.Tag = trackBar;
                    break;
                case 2:
                    trackBar.Tag = m_NodeEditCtrl_TextBox2;
                    m_NodeEditCtrl_TextBox2.Tag = trackBar;
                    break;
                case 3:
                    trackBar.Tag = m_NodeEditCtrl_TextBox3;
                    m_NodeEditCtrl_TextBox3.Tag = trackBar;
                    break;
            }
            // The slider is placed from the text box value before being added, with the slider
            // event suppressed by SetSliderValue.
            SetSliderValue(trackBar);

            m_NodeEditGroupBox.Controls.Add(trackBar);

            // Don't display for preset region sliders
            if (m_PinInfo.mMaxValue > 999999f)
            {
                // Pins with a maximum above 999999 get no visible slider and no range labels; only
                // the text box remains usable.
                trackBar.Visible = false;
                return;
            }

            floatFieldTitle = new Label();
            floatFieldTitle.AutoSize = false;
            floatFieldTitle.Location = new System.Drawing.Point(80, yCoord);
            floatFieldTitle.Size = new System.Drawing.Size(50, 15);
            floatFieldTitle.Text = m_PinInfo.mMinValue.ToString();
            floatFieldTitle.TextAlign = ContentAlignment.TopRight;
            m_NodeEditGroupBox.Controls.Add(floatFieldTitle);

            floatFieldTitle = new Label();
            floatFieldTitle.AutoSize = true;
            // The maximum label sits five pixels right of the slider and is anchored to the right
            // edge, so it moves as the slider stretches.
            floatFieldTitle.Location = new System.Drawing.Point(trackBar.Location.X + trackbarWidth + 5, yCoord);
            floatFieldTitle.Text = m_PinInfo.mMaxValue.ToString();
            floatFieldTitle.TextAlign = ContentAlignment.TopLeft;
            floatFieldTitle.Anchor = (AnchorStyles.Right);
            m_NodeEditGroupBox.Controls.Add(floatFieldTitle);
        }

        /// <summary>
        /// Int version of SetupFloatField with the same layout, tags and slider setup, but the
        /// slider is never hidden. Tab indexes put x first and y second.
        /// </summary>
        private void SetupIntField(int fieldNum, string title, int yCoord)
        {
            Label intFieldTitle = new Label();
            intFieldTitle.AutoSize = true;
            intFieldTitle.Location = new System.Drawing.Point(15, yCoord);
            intFieldTitle.Size = new System.Drawing.Size(60, 13);
            intFieldTitle.Text = title;
            m_NodeEditGroupBox.Controls.Add(intFieldTitle);

            TextBox intField = new TextBox();
            intField.AutoSize = true;
            intField.Location = new System.Drawing.Point(40, yCoord - 2);
            intField.Size = new System.Drawing.Size(50, 20);
            switch (fieldNum)
            {
                case 1:
                    intField.Text = m_NodeValueInt3.x.ToString();
                    m_NodeEditCtrl_TextBox1 = intField;
                    m_NodeEditCtrl_TextBox1.TextChanged += new EventHandler(IntField_TextChanged);
                    m_NodeEditCtrl_TextBox1.TabStop = true;
                    m_NodeEditCtrl_TextBox1.TabIndex = 0;
                    break;
                case 2:
                    intField.Text = m_NodeValueInt3.y.ToString();
                    m_NodeEditCtrl_TextBox2 = intField;
                    m_NodeEditCtrl_TextBox2.TextChanged += new EventHandler(IntField_TextChanged);
                    m_NodeEditCtrl_TextBox2.TabStop = true;
                    m_NodeEditCtrl_TextBox2.TabIndex = 1;
                    break;
                case 3:
                    intField.Text = m_NodeValueInt3.z.ToString();
                    m_NodeEditCtrl_TextBox3 = intField;
                    m_NodeEditCtrl_TextBox3.TextChanged += new EventHandler(IntField_TextChanged);
                    m_NodeEditCtrl_TextBox3.TabStop = true;
                    m_NodeEditCtrl_TextBox3.TabIndex = 0;
                    break;
            }
            m_NodeEditGroupBox.Controls.Add(intField);

            // Create track bar
            int width = m_NodeEditGroupBox.Width;
            int trackbarWidth = Math.Max(50, width - 195);
            TrackBar trackBar = new TrackBar();
            trackBar.AutoSize = false;
            trackBar.Location = new System.Drawing.Point(136, yCoord);
            trackBar.Size = new System.Drawing.Size(trackbarWidth, 15);
            trackBar.Maximum = m_SliderMaxValue;
            trackBar.TickStyle = TickStyle.None;
            trackBar.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
            trackBar.ValueChanged += Trackbar_ValueChanged;
            switch (fieldNum)
            {
                case 1:
                    trackBar.Tag = m_NodeEditCtrl_TextBox1;
                    m_NodeEditCtrl_TextBox1.Tag = trackBar;
                    break;
                case 2:
                    trackBar.Tag = m_NodeEditCtrl_TextBox2;
                    m_NodeEditCtrl_TextBox2.Tag = trackBar;
                    break;
                case 3:
                    trackBar.Tag = m_NodeEditCtrl_TextBox3;
                    m_NodeEditCtrl_TextBox3.Tag = trackBar;
                    break;
            }
            SetSliderValue(trackBar);
            
            m_NodeEditGroupBox.Controls.Add(trackBar);

            intFieldTitle = new Label();
            intFieldTitle.AutoSize = false;
            intFieldTitle.Location = new System.Drawing.Point(80, yCoord);
            intFieldTitle.Size = new System.Drawing.Size(50, 15);
            intFieldTitle.Text = m_PinInfo.mMinValue.ToString();
            intFieldTitle.TextAlign = ContentAlignment.TopRight;
            m_NodeEditGroupBox.Controls.Add(intFieldTitle);

            intFieldTitle = new Label();
            intFieldTitle.AutoSize = true;
            intFieldTitle.Location = new System.Drawing.Point(trackBar.Location.X + trackbarWidth + 5, yCoord);
            intFieldTitle.Text = m_PinInfo.mMaxValue.ToString();
            intFieldTitle.TextAlign = ContentAlignment.TopLeft;
            intFieldTitle.Anchor = (AnchorStyles.Right);
            m_NodeEditGroupBox.Controls.Add(intFieldTitle);
        }

        /// <summary>
        /// Puts newNode in oldNode's place. Root nodes are handed to the material or proxy manager.
        /// Otherwise newNode is linked after oldNode, plugged into the parent's native pin, and
        /// oldNode is deleted, which unlinks it.
        /// </summary>
        public static void ReplaceNode(Node oldNode, Node newNode)
        {
            Node parent = oldNode.m_Parent;
            if (parent == null)
            {
                // A root belongs either to the material list or the proxy list; a root in neither
                // only shows an internal error.
                if (MaterialManager.NodeIsAMaterial(oldNode))
                {
                    MaterialManager.ReplaceNode(oldNode, newNode);
                }
                else if (ProxyManager.NodeIsAMaterial(oldNode))
                {
                    ProxyManager.ReplaceNode(oldNode, newNode);
                }
                else
                {
                    MessageBox.Show("Internal Error - node not found in ReplaceNode.");
                }
                return;
            }

            // The parent is set first because StorePinInfo reads the pin info from the parent's
            // native node.
            newNode.m_Parent = oldNode.m_Parent;
            newNode.StorePinInfo();

            Node childNode = parent.m_FirstChild;
            while (childNode != null)
            {
                if (childNode == oldNode)
                {
                    break;
                }
                childNode = childNode.m_NextSibling;
            }

            if (childNode != null)
            {
                // With children A, old, C the list becomes A, old, new, C here. Deleting old then
                // joins A to new and moves the parent's first child pointer when old was first,
                // leaving A, new, C.
                Node nextSibling = childNode.m_NextSibling;

                // Set next and prev
                childNode.m_NextSibling = newNode;

                newNode.m_NextSibling = nextSibling;
                newNode.m_PreviousSibling = childNode;

                if (nextSibling != null)
                {
                    nextSibling.m_PreviousSibling = newNode;
                }

                // Connect pin node
                if(newNode.m_Parent.m_OctaneApiNode != IntPtr.Zero)
                {
                    // The native pin is switched only when the parent has a native node; otherwise
                    // only the managed tree changes.
                    OctaneWrapper.SetPinNodeByPinName(newNode.m_Parent.m_OctaneApiNode, newNode.m_PinName, newNode.m_OctaneApiNode);
                    RenderManager.UpdateChangeManager(false);
                }
            }

            // Runs even when oldNode was not found among the parent's children, in which case
            // newNode is not linked into the list.
            oldNode.DeleteThisAndAllChildNodes();
        }

        /// <summary>
        /// Adds the tree nodes of all children below this node's existing tree node and expands it.
        /// Each child's FillTreeView still filters its own children, but no IsSaveablePin check is
        /// made for this node's direct children.
        /// </summary>
        private void FillTreeViewBranch()
        {
            if (m_TreeNode == null)
            {
                MessageBox.Show("Internal Error - FillTreeViewBranch had null TreeNode.");
                return;
            }

            Node childNode = m_FirstChild;
            while (childNode != null)
            {
                childNode.FillTreeView(m_TreeView);
                childNode = childNode.m_NextSibling;
            }

            m_TreeNode.Expand();
        }

        /// <summary>
        /// Replaces oldNode with a new node of another type. It creates the native node, copies
        /// matching pins for external types, builds the managed subtree from the native graph, asks
        /// for an image when needed, swaps the tree and native links through ReplaceNode, and
        /// returns the new node, or null when oldNode had no native node.
        /// </summary>
        public static Node ChangeNodeType(Node oldNode, int newNodeType)
        {
            Node newNode = null;

            IntPtr parentOctaneApiNodeObject;
            IntPtr newOctaneApiNodeObject = (IntPtr)0;

            // Create new node
            if (externalNodes.Contains((OctaneNodeType)newNodeType))
            {
                // External types are created standalone; a new material is named after the pin it
                // fills.
                newOctaneApiNodeObject = OctaneWrapper.CreateNode(newNodeType);

                if (OctaneWrapper.ApiNodeTypesStr[newNodeType, 1] == "Material")
                {
                    OctaneWrapper.SetName(newOctaneApiNodeObject, oldNode.m_PinName);
                }
            }
            else
            {
                // Internal types are created inside the parent's pin, so oldNode must have a
                // parent here.
                parentOctaneApiNodeObject = oldNode.m_Parent.m_OctaneApiNode;
                newOctaneApiNodeObject = OctaneWrapper.CreateInternalNode(parentOctaneApiNodeObject, oldNode.m_PinName, newNodeType);
            }

            // Copy pin nodes from old node
            if (oldNode.m_NullNode == false)
            {
                // A connected old node with a zero handle means the managed and native trees are
                // out of step; the setup window is closed and null returned.
                if (oldNode.m_OctaneApiNode == (IntPtr)0)
                {
                    MessageBox.Show("Error changing node type - no Octane node found.  Pls restart the plugin.");
                    UiManager.CloseSetupWindow();
                    return null;
                }

                // External target
                if (externalNodes.Contains((OctaneNodeType)newNodeType) == true)
                {
                    // For external targets each pin of the new node is matched by name against the
                    // old node's pins, and non-empty ones are copied with CopyInternalNode; the
                    // "projection" pin is never copied.
                    int newPinCount = OctaneWrapper.GetPinCount(newOctaneApiNodeObject);
                    int oldPinCount = OctaneWrapper.GetPinCount(oldNode.m_OctaneApiNode);

                    for (int newPinIx = 0; newPinIx < newPinCount; newPinIx++)
                    {
                        string newPinName = OctaneWrapper.GetPinName(newOctaneApiNodeObject, newPinIx);

                        for (int oldPinIx = 0; oldPinIx < oldPinCount; oldPinIx++)
                        {
                            string oldPinName = OctaneWrapper.GetPinName(oldNode.m_OctaneApiNode, oldPinIx);

                            if (oldPinName == newPinName && oldPinName != "projection")
                            {
                                IntPtr ChildOctaneApiNode = OctaneWrapper.GetPinNode(oldNode.m_OctaneApiNode, oldPinIx);

                                if (ChildOctaneApiNode != IntPtr.Zero)
                                {
                                    OctaneWrapper.CopyInternalNode(newOctaneApiNodeObject, oldPinName, oldNode.m_OctaneApiNode);
                                }
                            }
                        }
                    }
                }
            }

            // The subtree is built with a null parent so it is not appended to the old parent's
            // child list here; ReplaceNode links it in later.
            newNode = Node.CreateNodesFromOctaneApiNodes(newOctaneApiNodeObject, oldNode.m_PinName, null);

            // Prompt for image file load
            if (newNode.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_TEXTURE_ALPHAIMAGE ||
                newNode.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_TEXTURE_IMAGE ||
                newNode.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_TEXTURE_FLOATIMAGE)
            {
                // The old image path is carried over. An empty path or the literal "unknown" opens
                // the file dialog instead of pushing a path.
                newNode.m_NodeValueString = oldNode.m_NodeValueString;
                if (newNode.m_NodeValueString == "" ||
                    newNode.m_NodeValueString == "unknown")
                {
                    newNode.m_NodeValueString = "";
                    newNode.LoadImageFileWithDialog();
                }
                else
                {
                    newNode.SetOctaneApiNodeValue();
                    RenderManager.UpdateChangeManager(false);

                    newNode.SetChangedFlag();
                    newNode.SetTreeItemText();
                }
            }

            TreeView treeView = oldNode.m_TreeView;
            // A root is swapped through ReplaceNode and then gets a fresh tree through
            // FillTreeView.
            if (oldNode.m_Parent == null)
            {
                ReplaceNode(oldNode, newNode);
                newNode.FillTreeView(treeView);
                newNode.m_TreeView.SelectedNode = newNode.m_TreeNode;
            }
            else
            {
                // Tree selection events are suppressed while tree nodes are removed and inserted,
                // and re-enabled after the new node is selected.
                UiManager.GetSetupForm().m_IgnoreTreeSelectionEvents = true;

                TreeNode thisTreeNode = oldNode.m_TreeNode;
                TreeNode parentTreeNode = oldNode.m_Parent.m_TreeNode;
                // The new tree node is inserted at the old one's index, so the pin keeps its place
                // among its siblings.
                int index = thisTreeNode.Index;
                TreeNode newTreeNode = new TreeNode(oldNode.m_PinName);
                newTreeNode.Tag = newNode;    // Replaces the node pointer of the tree nodes to the new node
                thisTreeNode.Remove();
                parentTreeNode.Nodes.Insert(index, newTreeNode);

                // ReplaceNode runs after the tree swap; it sets newNode's parent and pin info,
                // which SetTreeItemText then uses for the caption.
                ReplaceNode(oldNode, newNode);

                newNode.m_TreeView = treeView;
                newNode.m_TreeNode = newTreeNode;
                newNode.SetTreeItemText();
                newNode.m_TreeNode.ImageIndex = OctaneWrapper.m_NodeIcon[newNode.m_OctaneApiNodeType];
                newNode.m_TreeNode.SelectedImageIndex = OctaneWrapper.m_NodeIcon[newNode.m_OctaneApiNodeType];

                // The new node's children are added below the new tree node.
                newNode.FillTreeViewBranch();
                newNode.m_TreeView.SelectedNode = newNode.m_TreeNode;

                UiManager.GetSetupForm().m_IgnoreTreeSelectionEvents = false;

                // Refocus camera if it is connected/disconnected
                if (newNode.m_PinName == "camera" || 
                    newNode.m_PinName == "environment")
                {
                    // Changing what fills the camera or environment pin changes the view, so the
                    // camera monitor is refreshed.
                    RenderManager.UpdateCameraMonitor();
                }
            }

            RenderManager.UpdateChangeManager(false);

            newNode.SetChangedFlag();

            return newNode;
        }

        /// <summary>
        /// Removes and disposes every control in the box. The controls are copied to an array
        /// first, so the dispose loop does not walk the collection being cleared.
        /// </summary>
        public static void ClearNodeEditControls(GroupBox groupBox)
        {
            Control[] controls = new Control[groupBox.Controls.Count];
            groupBox.Controls.CopyTo(controls, 0);
            groupBox.Controls.Clear();
            foreach (Control control in controls) control.Dispose();
        }

        /// <summary>
        /// Rebuilds the edit group box for this node. Camera position, target and view-mode pins
        /// and an unlocked render resolution get an explanatory note instead of editors. Every
        /// other node gets the type combo box plus editors chosen by node type, whose handlers
        /// write back to this node.
        /// </summary>
        public void CreateNodeEditControls(GroupBox groupBox)
        {
            m_NodeEditGroupBox = groupBox;
            if (m_TreeView == null)
            {
                MessageBox.Show("Internal Error - null tree control whilst creating node edit controls.");
                return;
            }

            // Old controls and their handlers are disposed first, so handlers from another node's
            // editors cannot fire after the rebuild.
            ClearNodeEditControls(m_NodeEditGroupBox);

            Label titleLabel;

            int width = m_NodeEditGroupBox.Width;

            // Show a note instead of editors for camera pins and an unlocked resolution
            if (m_Parent != null)
            {
                // Pins under the node in the "camera" pin that follow the AutoCAD view get a note
                // telling the user where to change them, and no editor.
                if (m_Parent.m_PinName == "camera")
                {
                    if (m_PinName == "pos" || m_PinName == "target")
                    {
                        Label camConnectedNote = new Label();
                        camConnectedNote.AutoSize = false;
                        camConnectedNote.Location = new System.Drawing.Point(6, 21);
                        camConnectedNote.Size = new Size(width - 20, 80);
                        camConnectedNote.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
                        camConnectedNote.Text = "Adjust the AutoCAD Camera to change this node setting.";
                        groupBox.Controls.Add(camConnectedNote);
                        return;
                    }
                    if (m_PinName == "orthographic")
                    {
                        Label camConnectedNote = new Label();
                        camConnectedNote.AutoSize = false;
                        camConnectedNote.Location = new System.Drawing.Point(6, 21);
                        camConnectedNote.Size = new Size(width - 20, 80);
                        camConnectedNote.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
                        camConnectedNote.Text = "Adjust the AutoCAD View mode to change this setting.";
                        groupBox.Controls.Add(camConnectedNote);
                        return;
                    }
                    if(m_PinName == "lensShift?????")
                    {
                        Label camConnectedNote = new Label();
                        camConnectedNote.AutoSize = false;
                        camConnectedNote.Location = new System.Drawing.Point(6, 21);
                        camConnectedNote.Size = new Size(width - 20, 80);
                        camConnectedNote.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
                        camConnectedNote.Text = "Adjust the AutoCAD Crop Region to change this node setting.";
                        groupBox.Controls.Add(camConnectedNote);
                        return;
                    }
                    if(m_PinName == "scale?????")
                    {
                        Node ortho = GetChildNode("orthographic");
                        if (ortho != null)
                        {
                            // With orthographic off (x == 0) the scale is shown as a note rather
                            // than an editor.
                            if (ortho.m_NodeValueInt3.x == 0)
                            {
                                Label camConnectedNote = new Label();
                                camConnectedNote.AutoSize = false;
                                camConnectedNote.Location = new System.Drawing.Point(6, 21);
                                camConnectedNote.Size = new Size(width - 20, 80);
                                camConnectedNote.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
                                camConnectedNote.Text = "Adjust the AutoCAD Camera to change this node setting.";
                                groupBox.Controls.Add(camConnectedNote);
                                return;
                            }
                        }
                    }
                }

                // While the resolution is not locked, the render target's resolution follows the
                // viewport size, so only a note is shown.
                if (m_PinName == "resolution" &&
                    m_Parent.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_RENDER_TARGET &&
                    UiManager.IsResolutionLocked() == false)
                {
                    Label resNote = new Label();
                    resNote.AutoSize = false;
                    resNote.Location = new System.Drawing.Point(6, 21);
                    resNote.Size = new Size(width - 20, 80);
                    resNote.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
                    resNote.Text = "Resolution is not locked.  Lock the resolution or resize the Viewport window to change the resolution.";
                    groupBox.Controls.Add(resNote);
                    return;
                }
            }

            // Create the common controls
            titleLabel = new Label();
            titleLabel.AutoSize = true;
            titleLabel.Location = new System.Drawing.Point(6, 21);
            titleLabel.Size = new System.Drawing.Size(60, 13);
            titleLabel.Text = "Node Type:";
            groupBox.Controls.Add(titleLabel);

            m_NodeEditCtrl_NodeTypeComboBox = new ComboBox();
            m_NodeEditCtrl_NodeTypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_NodeEditCtrl_NodeTypeComboBox.Location = new System.Drawing.Point(80, 18);
            m_NodeEditCtrl_NodeTypeComboBox.Size = new System.Drawing.Size(width - 90, 21);
            // Sorting is switched on before PopulateNodeTypeComboBox adds items, so
            // FindStringExact there searches the sorted list.
            m_NodeEditCtrl_NodeTypeComboBox.Sorted = true;
            m_NodeEditCtrl_NodeTypeComboBox.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
            PopulateNodeTypeComboBox();
            groupBox.Controls.Add(m_NodeEditCtrl_NodeTypeComboBox);

            // The handler is attached after the current type has been selected, so filling the
            // list does not trigger a type change.
            m_NodeEditCtrl_NodeTypeComboBox.SelectedIndexChanged += new EventHandler(UiManager.GetSetupForm().comboBoxNodeType_SelectedIndexChanged);

            // Create the node type specific controls
            switch (m_OctaneApiNodeType)
            {
                case OctaneNodeType.NT_TRANSFORM_VALUE:
                    {
                        titleLabel = new Label();
                        titleLabel.AutoSize = false;
                        titleLabel.Location = new System.Drawing.Point(15, 50);
                        titleLabel.Size = new System.Drawing.Size(280, 40);
                        titleLabel.Text = "Convert to a 3D Transformation to edit.";
                        groupBox.Controls.Add(titleLabel);
                        break;
                    }
                case OctaneNodeType.NODETYPE_FLOATTEXTURE:
                    {
                        SetupFloatField(1, "X:", 50);
                        break;
                    }
                case OctaneNodeType.NODETYPE_FLOAT:
                    {
                        // The component count decides the rows: 1 gives X, 2 gives X and Y, 3
                        // gives X, Y and Z at tighter spacing.
                        if (m_PinInfo.mComponentCount == 1)
                        {
                            SetupFloatField(1, "X:", 50);
                        }
                        else if (m_PinInfo.mComponentCount == 2)
                        {
                            SetupFloatField(1, "X:", 50);
                            SetupFloatField(2, "Y:", 75);
                        }
                        else if (m_PinInfo.mComponentCount == 3)
                        {
                            SetupFloatField(1, "X:", 46);
                            SetupFloatField(2, "Y:", 70);
                            SetupFloatField(3, "Z:", 94);

                            // Only a three-component "scale" pin gets the lock button. The ratios
                            // are taken here from the current values, so a lock that was already
                            // on keeps these proportions.
                            if (m_PinName == "scale")
                            {
                                m_NodeEditCtrl_ScaleSliderLockButton = new Button();
                                m_NodeEditCtrl_ScaleSliderLockButton.Location = new System.Drawing.Point(1*23, 45);
                                m_NodeEditCtrl_ScaleSliderLockButton.Size = new System.Drawing.Size(13, 65);
                                m_NodeEditCtrl_ScaleSliderLockButton.TabIndex = 0;
                                m_NodeEditCtrl_ScaleSliderLockButton.Text = "";
                                SetScaleSliderLockButton();

                                m_Slider21Ratio = m_NodeValueFloat4.y / m_NodeValueFloat4.x;
                                m_Slider31Ratio = m_NodeValueFloat4.z / m_NodeValueFloat4.x;

                                m_NodeEditCtrl_ScaleSliderLockButton.Click += new EventHandler(ScaleSliderLockButtonButton_Click);
                                groupBox.Controls.Add(m_NodeEditCtrl_ScaleSliderLockButton);
                            }
                        }
                        break;
                    }
                case OctaneNodeType.NODETYPE_INT:
                    {
                        SetupIntField(1, "X:", 50);
                        if (m_PinInfo.mComponentCount > 1)
                        {
                            SetupIntField(2, "Y:", 75);
                        }
                        break;
                    }
                case OctaneNodeType.NODETYPE_INT2RESOLUTION:
                    {
                        SetupIntField(1, "X:", 50);

                        SetupIntField(2, "Y:", 70);

                        int yoffset = 95;
                        titleLabel = new Label();
                        titleLabel.AutoSize = true;
                        titleLabel.Location = new System.Drawing.Point(6, yoffset);
                        titleLabel.Text = "Lock Aspect Ratio:";
                        groupBox.Controls.Add(titleLabel);
                        m_NodeEditCtrl_LockAspectRatioCheckBox = new CheckBox();
                        m_NodeEditCtrl_LockAspectRatioCheckBox.AutoSize = true;
                        m_NodeEditCtrl_LockAspectRatioCheckBox.Location = new System.Drawing.Point(110, yoffset + 2);
                        // The check box starts from the saved configuration. The ratio is stored
                        // only when it starts checked, and the handler is attached after Checked
                        // is set, so this setup does not save settings.
                        m_NodeEditCtrl_LockAspectRatioCheckBox.Checked = UiManager.GetConfiguration().m_ConfigurationData.LockAspectRatio;
                        if (m_NodeEditCtrl_LockAspectRatioCheckBox.Checked)
                        {
                            StoreCurrentAspectRatio();
                        }
                        groupBox.Controls.Add(m_NodeEditCtrl_LockAspectRatioCheckBox);
                        m_NodeEditCtrl_LockAspectRatioCheckBox.CheckedChanged += new EventHandler(LockAspectRatioCheckBox_CheckedChanged);

                        // Support for locked aspect ratios        
                        m_NodeEditCtrl_ResolutionsComboBox = new ComboBox();
                        m_NodeEditCtrl_ResolutionsComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                        m_NodeEditCtrl_ResolutionsComboBox.Location = new System.Drawing.Point(150, yoffset - 2);
                        m_NodeEditCtrl_ResolutionsComboBox.Size = new System.Drawing.Size(130, 21);
                        m_NodeEditCtrl_ResolutionsComboBox.Sorted = false;
                        // The preset list is added only when ResolutionArray loaded a list. Entry
                        // 0 is the "Select Resolution" placeholder, which is selected before the
                        // handler is attached.
                        ResolutionArray ra = new ResolutionArray();
                        if (ra.m_ResolutionList != null)
                        {
                            m_NodeEditCtrl_ResolutionsComboBox.Items.Add("Select Resolution");
                            foreach (ResolutionArray.Resolution r in ra.m_ResolutionList.Resolutions)
                            {
                                m_NodeEditCtrl_ResolutionsComboBox.Items.Add(r.Description);
                            }
                            m_NodeEditCtrl_ResolutionsComboBox.SelectedIndex = 0;
                            m_NodeEditCtrl_ResolutionsComboBox.SelectedIndexChanged += new EventHandler(m_NodeEditCtrl_ResolutionsComboBox_SelectedIndexChanged);
                            groupBox.Controls.Add(m_NodeEditCtrl_ResolutionsComboBox);
                        }
                        break;
                    }
                case OctaneNodeType.NODETYPE_BOOL:
                    {
                        titleLabel = new Label();
                        titleLabel.AutoSize = true;
                        titleLabel.Location = new System.Drawing.Point(15, 50);
                        titleLabel.Text = "Enabled:";
                        groupBox.Controls.Add(titleLabel);
                        m_NodeEditCtrl_CheckBox = new CheckBox();
                        m_NodeEditCtrl_CheckBox.AutoSize = true;
                        m_NodeEditCtrl_CheckBox.Location = new System.Drawing.Point(80, 50);
                        // Any non-zero stored int shows as checked.
                        m_NodeEditCtrl_CheckBox.Checked = !(m_NodeValueInt3.x == 0);
                        m_NodeEditCtrl_CheckBox.CheckedChanged += new EventHandler(BoolField_CheckedChanged);
                        groupBox.Controls.Add(m_NodeEditCtrl_CheckBox);
                        break;
                    }
                case OctaneNodeType.NODETYPE_TEXTURE_RGBSPECTRUM:
                    {
                        titleLabel = new Label();
                        titleLabel.AutoSize = true;
                        titleLabel.Location = new System.Drawing.Point(15, 50);
                        titleLabel.Text = "Color:";
                        groupBox.Controls.Add(titleLabel);
                        m_NodeEditCtrl_ColorButton = new Button();
                        m_NodeEditCtrl_ColorButton.Location = new System.Drawing.Point(80, 50);
                        m_NodeEditCtrl_ColorButton.Size = new System.Drawing.Size(180, 50);
                        m_NodeEditCtrl_ColorButton.TabIndex = 0;
                        m_NodeEditCtrl_ColorButton.Text = "Click to Select";
                        // The button shows the sRGB version of the linear colour, the same
                        // conversion that ParamToString uses.
                        Float4 col = ConvertLinearToRgb(m_NodeValueFloat4);
                        m_NodeEditCtrl_ColorButton.BackColor = System.Drawing.Color.FromArgb((int)(col.x * 255), (int)(col.y * 255), (int)(col.z * 255));
                        m_NodeEditCtrl_ColorButton.Click += new EventHandler(ColorButton_Click);
                        groupBox.Controls.Add(m_NodeEditCtrl_ColorButton);
                        break;
                    }
                case OctaneNodeType.NODETYPE_TEXTURE_IMAGE:
                case OctaneNodeType.NODETYPE_TEXTURE_ALPHAIMAGE:
                case OctaneNodeType.NODETYPE_TEXTURE_FLOATIMAGE:
                    {
                        titleLabel = new Label();
                        titleLabel.AutoSize = true;
                        titleLabel.Location = new System.Drawing.Point(15, 50);
                        titleLabel.Text = "Image:";
                        groupBox.Controls.Add(titleLabel);
                        m_NodeEditCtrl_ImageButton = new Button();
                        m_NodeEditCtrl_ImageButton.Location = new System.Drawing.Point(80, 50);
                        m_NodeEditCtrl_ImageButton.Size = new System.Drawing.Size(180, 23);
                        m_NodeEditCtrl_ImageButton.TabIndex = 0;
                        // An empty path shows "Click to Select"; otherwise the button shows the
                        // file name after the last backslash.
                        if (m_NodeValueString == "")
                        {
                            m_NodeEditCtrl_ImageButton.Text = "Click to Select";
                        }
                        else
                        {
                            string tempStr = m_NodeValueString;
                            while (tempStr.Contains("\\"))
                            {
                                tempStr = tempStr.Substring(tempStr.IndexOf("\\") + 1);
                            }
                            m_NodeEditCtrl_ImageButton.Text = tempStr;
                        }
                        m_NodeEditCtrl_ImageButton.UseVisualStyleBackColor = true;
                        m_NodeEditCtrl_ImageButton.Click += new EventHandler(ImageButton_Click);
                        groupBox.Controls.Add(m_NodeEditCtrl_ImageButton);
                        break;
                    }
                case OctaneNodeType.NODETYPE_LISTINT:
                    {
                        // The "response" list-int pin uses the response code dictionary instead of
                        // the caption arrays.
                        if (m_PinName == "response")
                        {
                            titleLabel = new Label();
                            titleLabel.AutoSize = true;
                            titleLabel.Location = new System.Drawing.Point(6, 50);
                            titleLabel.Text = "Response:";
                            groupBox.Controls.Add(titleLabel);
                            m_NodeEditCtrl_ResponseComboBox = new ComboBox();
                            m_NodeEditCtrl_ResponseComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                            m_NodeEditCtrl_ResponseComboBox.Location = new System.Drawing.Point(70, 48);
                            m_NodeEditCtrl_ResponseComboBox.Size = new System.Drawing.Size(180, 21);
                            m_NodeEditCtrl_ResponseComboBox.Sorted = false;

                            foreach (string str in OctaneWrapper.ResponseCodes.Values)
                            {
                                m_NodeEditCtrl_ResponseComboBox.Items.Add(str);
                            }
                            // The current code is selected by its caption before the handler is
                            // attached, so building the list does not push anything.
                            m_NodeEditCtrl_ResponseComboBox.SelectedItem = OctaneWrapper.ResponseCodes[m_NodeValueInt3.x];


                            m_NodeEditCtrl_ResponseComboBox.SelectedIndexChanged += new System.EventHandler(ResponseComboBox_SelectedIndexChanged);

                            groupBox.Controls.Add(m_NodeEditCtrl_ResponseComboBox);
                        }
                        else
                        {
                            // The caption label text and list contents are chosen by pin name; for
                            // a pin name not matched below, the label has no text and the list
                            // stays empty.
                            titleLabel = new Label();
                            titleLabel.AutoSize = true;
                            titleLabel.Location = new System.Drawing.Point(15, 50);

                            m_NodeEditCtrl_ListIntComboBox = new ComboBox();
                            m_NodeEditCtrl_ListIntComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                            m_NodeEditCtrl_ListIntComboBox.Location = new System.Drawing.Point(80, 50);
                            m_NodeEditCtrl_ListIntComboBox.Size = new System.Drawing.Size(180, 21);
                            m_NodeEditCtrl_ListIntComboBox.Sorted = false;
                            if (m_PinName == "GI_mode")
                            {
                                titleLabel.Text = "GI Mode:";
                                m_NodeEditCtrl_ListIntComboBox.Items.AddRange(GiModes);
                            }
                            else if (m_PinName == "type")
                            {
                                titleLabel.Text = "Type:";
                                m_NodeEditCtrl_ListIntComboBox.Items.AddRange(InfoChannelKernelTypes);
                            }
                            else if (m_PinName == "model")
                            {
                                titleLabel.Text = "Model:";
                                m_NodeEditCtrl_ListIntComboBox.Items.AddRange(DaylightModels);
                            }
                            else if (m_PinName == "cameramode")
                            {
                                titleLabel.Text = "Mode:";
                                m_NodeEditCtrl_ListIntComboBox.Items.AddRange(CameraModes);
                            }
                            else if (m_PinName == "rotationOrder")
                            {
                                titleLabel.Text = "Rot Order:";
                                m_NodeEditCtrl_ListIntComboBox.Items.AddRange(RotationOrders);
                            }
                            else if (m_PinName == "positionType")
                            {
                                titleLabel.Text = "Position:";

                                foreach (string str in PositionTypes.Values)
                                {
                                    m_NodeEditCtrl_ListIntComboBox.Items.Add(str);
                                }

                                // Dictionary-backed lists are selected by caption, because their
                                // stored values are keys, not positions.
                                m_NodeEditCtrl_ListIntComboBox.SelectedItem = PositionTypes[m_NodeValueInt3.x];
                            }
                            else if (m_PinName == "levelOfDetail")
                            {
                                titleLabel.Text = "LoD:";

                                foreach (string str in LevelOfDetails.Values)
                                {
                                    m_NodeEditCtrl_ListIntComboBox.Items.Add(str);
                                }

                                m_NodeEditCtrl_ListIntComboBox.SelectedItem = LevelOfDetails[m_NodeValueInt3.x];
                            }
                            else if (m_PinName == "stereoMode")
                            {
                                titleLabel.Text = "Mode:";
                                m_NodeEditCtrl_ListIntComboBox.Items.AddRange(StereoModes);
                            }
                            else if (m_PinName == "stereoOutput")
                            {
                                titleLabel.Text = "Output:";
                                foreach (string str in StereoOutputs.Values)
                                {
                                    m_NodeEditCtrl_ListIntComboBox.Items.Add(str);
                                }

                                m_NodeEditCtrl_ListIntComboBox.SelectedItem = StereoOutputs[m_NodeValueInt3.x];
                            }
                            else if (m_PinName == "noiseType")
                            {
                                titleLabel.Text = "Noise Type:";
                                m_NodeEditCtrl_ListIntComboBox.Items.AddRange(NoiseTypes);
                            }
                            else if (m_PinName == "borderMode")
                            {
                                titleLabel.Text = "Border:";
                                m_NodeEditCtrl_ListIntComboBox.Items.AddRange(BorderModes);
                            }

                            groupBox.Controls.Add(titleLabel);
                            groupBox.Controls.Add(m_NodeEditCtrl_ListIntComboBox);

                            // Array-backed lists are selected by position, which equals the stored
                            // value.
                            if (m_PinName != "positionType" &&
                                m_PinName != "levelOfDetail" &&
                                m_PinName != "stereoOutput")
                            {
                                m_NodeEditCtrl_ListIntComboBox.SelectedIndex = m_NodeValueInt3.x;
                            }

                            // The selection handler is attached only after the initial selection,
                            // so building the editor pushes nothing.
                            m_NodeEditCtrl_ListIntComboBox.SelectedIndexChanged += new System.EventHandler(ListIntComboBox_SelectedIndexChanged);
                        }
                        break;
                    }
                // Same response editor as the "response" list-int pin, for nodes of the camera
                // response type.
                case OctaneNodeType.NODETYPE_CAMERARESPONSEDIST:
                    {
                        titleLabel = new Label();
                        titleLabel.AutoSize = true;
                        titleLabel.Location = new System.Drawing.Point(15, 50);
                        titleLabel.Text = "Response:";
                        groupBox.Controls.Add(titleLabel);
                        m_NodeEditCtrl_ResponseComboBox = new ComboBox();
                        m_NodeEditCtrl_ResponseComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                        m_NodeEditCtrl_ResponseComboBox.Location = new System.Drawing.Point(80, 50);
                        m_NodeEditCtrl_ResponseComboBox.Size = new System.Drawing.Size(180, 21);
                        m_NodeEditCtrl_ResponseComboBox.Sorted = false;

                        foreach (string str in OctaneWrapper.ResponseCodes.Values)
                        {
                            m_NodeEditCtrl_ResponseComboBox.Items.Add(str);
                        }
                        m_NodeEditCtrl_ResponseComboBox.SelectedItem = OctaneWrapper.ResponseCodes[m_NodeValueInt3.x];


                        m_NodeEditCtrl_ResponseComboBox.SelectedIndexChanged += new System.EventHandler(ResponseComboBox_SelectedIndexChanged);

                        groupBox.Controls.Add(m_NodeEditCtrl_ResponseComboBox);
                        break;
                    }
                // These types get only the type combo box.
                case OctaneNodeType.NODETYPE_FLOAT2:
                case OctaneNodeType.NODETYPE_FLOAT3:
                case OctaneNodeType.NODETYPE_INT2:
                case OctaneNodeType.NODETYPE_TEXTURE_GAUSSIANSPECTRUM:
                    {
                        break;
                    }
            }
            return;
        }

        /// <summary>
        /// Saves the lock choice to the configuration and takes a fresh ratio from the current
        /// width and height; the ratio is taken whether the box was checked or unchecked.
        /// </summary>
        private void LockAspectRatioCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            UiManager.GetConfiguration().m_ConfigurationData.LockAspectRatio = m_NodeEditCtrl_LockAspectRatioCheckBox.Checked;
            UiManager.GetConfiguration().SaveSettings();

            StoreCurrentAspectRatio();
        }

        /// <summary>
        /// Applies a preset picked from the resolution list. The matching preset's width and height
        /// are written to the current render target's "resolution" child, pushed, shown in the
        /// tree, and that node's editors are rebuilt in the same group box.
        /// </summary>
        private void m_NodeEditCtrl_ResolutionsComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            ResolutionArray ra = new ResolutionArray();
            if (ra.m_ResolutionList != null)
            {
                foreach (ResolutionArray.Resolution r in ra.m_ResolutionList.Resolutions)
                {
                    if (r.Description == (string)m_NodeEditCtrl_ResolutionsComboBox.SelectedItem)
                    {
                        // The target is looked up through RenderManager instead of using this
                        // node, so the preset always lands on the active render target's
                        // resolution.
                        Node resNode = RenderManager.GetCurrentRenderTargetNode().GetChildNode("resolution");
                        if (resNode != null)
                        {
                            resNode.m_NodeValueInt3.x = r.Width;
                            resNode.m_NodeValueInt3.y = r.Height;
                            resNode.SetOctaneApiNodeValue();
                            resNode.SetTreeItemText();
                            resNode.CreateNodeEditControls(m_NodeEditGroupBox);

                            RenderManager.UpdateChangeManager(false);
                        }
                    }
                }
            }

            // The list goes back to its placeholder entry, so picking the same preset again is a
            // new selection.
            m_NodeEditCtrl_ResolutionsComboBox.SelectedIndex = 0;

            // The aspect ratio is retaken from this node's width and height after the preset was
            // applied.
            StoreCurrentAspectRatio();
        }

        /// <summary>
        /// Gives this node a native node when it has a known type. External types are created
        /// standalone, internal types inside the parent's pin. A parent without this pin makes the
        /// node a null node. Pin info is stored at the end, also for unknown types.
        /// </summary>
        public void CreateOctaneApiNode()
        {
            if (m_OctaneApiNodeType != OctaneNodeType.NODETYPE_UNKNOWN)
            {
                int apiNodeType = (int)m_OctaneApiNodeType;
                // The camera response type is created as a list-int node, and the managed type is
                // changed to match for good.
                if(m_OctaneApiNodeType == OctaneNodeType.NODETYPE_CAMERARESPONSEDIST)
                {
                    apiNodeType = (int)OctaneNodeType.NODETYPE_LISTINT;
                    m_OctaneApiNodeType = OctaneNodeType.NODETYPE_LISTINT;
                }

                bool IsScaleOfAThinLensCamera = false;

                if (m_Parent != null &&
                    m_Parent.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_THINLENSCAMERA &&
                    m_PinName == "scale")
                {
                    IsScaleOfAThinLensCamera = true;
                }

                if (IsScaleOfAThinLensCamera == true)
                {
                    return;
                }

                if(m_OctaneApiNodeType == OctaneNodeType.NODETYPE_EMISSION_NULL)
                {
                    return;
                }

                // A root external node is always created; a child external node only if the
                // parent's native node has this pin.
                if (externalNodes.Contains(m_OctaneApiNodeType))
                {
                    if (m_Parent == null)
                    {
                        m_OctaneApiNode = OctaneWrapper.CreateNode(apiNodeType);
                        if (m_OctaneApiNode == IntPtr.Zero)
                        {
                            MessageBox.Show("Error creating external Octane node of type " + apiNodeType, "Error");
                            return;
                        }
                        if (OctaneWrapper.ApiNodeTypesStr[apiNodeType, 1] == "Material")
                        {
                            // Material nodes take the pin name as their native name, the same rule
                            // ChangeNodeType follows.
                            OctaneWrapper.SetName(m_OctaneApiNode, m_PinName);
                        }
                    }
                    else
                    {
                        if (OctaneWrapper.NodeHasPin(m_Parent.m_OctaneApiNode, m_PinName) == true)
                        {
                            m_OctaneApiNode = OctaneWrapper.CreateNode(apiNodeType);
                            if (m_OctaneApiNode == IntPtr.Zero)
                            {
                                MessageBox.Show("Error creating external Octane node of type " + apiNodeType, "Error");
                                return;
                            }
                            if (OctaneWrapper.ApiNodeTypesStr[apiNodeType, 1] == "Material")
                            {
                                OctaneWrapper.SetName(m_OctaneApiNode, m_PinName);
                            }
                        }
                        else
                        {
                            // When the parent has no such pin the node becomes a null node and no
                            // native node is made.
                            m_NullNode = true;
                            return;
                        }
                    }
                }
                else
                {
                    // Internal nodes live inside a parent's pin, so a root of an internal type
                    // only gets an error message.
                    if (m_Parent == null)
                    {
                        MessageBox.Show("Error creating internal Octane node of type " + apiNodeType + " for pin " + m_PinName + " - no parent node", "Error");
                        return;
                    }

                    if (OctaneWrapper.NodeHasPin(m_Parent.m_OctaneApiNode, m_PinName) == true)
                    {
                        m_OctaneApiNode = OctaneWrapper.CreateInternalNode(m_Parent.m_OctaneApiNode, m_PinName, apiNodeType);
                        if (m_OctaneApiNode == IntPtr.Zero)
                        {
                            MessageBox.Show("Error creating internal Octane node of type " + apiNodeType + " for pin " + m_PinName, "Error");
                            return;
                        }
                    }
                    else
                    {
                        m_NullNode = true;
                        return;
                    }
                }

                // Pin count is read only after a native node exists; early returns above leave it
                // unchanged.
                m_NumPins = OctaneWrapper.GetPinCount(m_OctaneApiNode);
            }

            // Reached for unknown types and after a successful creation; the early returns above
            // skip it.
            StorePinInfo();
        }

        /// <summary>
        /// Recreates the native graph for this subtree top-down. Each node gets its native node and
        /// value, is plugged into its parent's pin, then its saveable children follow, which need
        /// this node's native node as their parent.
        /// </summary>
        public void CreateOctaneApiNodesForAllPins()
        {
            CreateOctaneApiNode();
            SetOctaneApiNodeValue();

            if (m_Parent != null)
            {
                OctaneWrapper.SetPinNodeByPinName(m_Parent.m_OctaneApiNode, m_PinName, m_OctaneApiNode);
                // Pin info is read again after connecting, now that the parent's pin holds this
                // node.
                StorePinInfo();
            }

            Node childNode = m_FirstChild;
            while (childNode != null)
            {
                if(childNode.IsSaveablePin() == true)
                {
                    childNode.CreateOctaneApiNodesForAllPins();
                }
                childNode = childNode.m_NextSibling;
            }
        }

        /// <summary>
        /// Numbers the subtree in pre-order from a static counter. A root resets the counter to 0,
        /// so root=0, its first child=1, that child's first child=2, and the root's second child=3.
        /// Called on a node with a parent, numbering continues from the last number used.
        /// </summary>
        public void AssignNodeReferences()
        {
            if (m_Parent == null)
            {
                m_TempNodeReferenceNumber = 0;
            }
            m_NodeReferenceNumber = m_TempNodeReferenceNumber++;

            Node childNode = m_FirstChild;
            while (childNode != null)
            {
                childNode.AssignNodeReferences();
                childNode = childNode.m_NextSibling;
            }
        }

        /// <summary>
        /// Sets -1 on this node and every descendant, so FindNodeByNodeReferenceNumber cannot match
        /// stale numbers.
        /// </summary>
        public void ClearNodeReferences()
        {
            m_NodeReferenceNumber = -1;

            Node childNode = m_FirstChild;
            while (childNode != null)
            {
                childNode.ClearNodeReferences();
                childNode = childNode.m_NextSibling;
            }
        }

        /// <summary>
        /// Appends one serializer entry for this node and then its descendants, in pre-order.
        /// Unsaveable pins are skipped with their whole subtree. Each entry records its own and its
        /// parent's reference numbers, the type name, pin name and the value member that fits the
        /// type.
        /// </summary>
        public void CreateNodeSerializerArray(NodeSerializerArrayContainer nsArray)
        {
            if (this.IsSaveablePin() == false)
            {
                return;
            }

            NodeSerializer nodeSerializer = new NodeSerializer();
            nodeSerializer.NodeReferenceNumber = m_NodeReferenceNumber;
            if (m_Parent != null)
            {
                nodeSerializer.ParentNodeReferenceNumber = m_Parent.m_NodeReferenceNumber;
            }
            else
            {
                // -1 marks the root entry.
                nodeSerializer.ParentNodeReferenceNumber = -1;
            }
            // Types are saved by name from column 0, and loading maps them back with
            // GetNodeTypeIntFromNodeTypeString, so the saved file does not depend on the enum's
            // numeric values.
            nodeSerializer.NodeType = OctaneWrapper.ApiNodeTypesStr[(int)m_OctaneApiNodeType, 0];
            nodeSerializer.PinName = m_PinName;

            switch (m_OctaneApiNodeType)
            {

                case OctaneNodeType.NODETYPE_FLOAT:
                case OctaneNodeType.NODETYPE_FLOATTEXTURE:
                case OctaneNodeType.NODETYPE_TEXTURE_RGBSPECTRUM:
                    nodeSerializer.NodeValueFloat4 = m_NodeValueFloat4;
                    break;

                case OctaneNodeType.NODETYPE_INT:
                case OctaneNodeType.NODETYPE_BOOL:
                case OctaneNodeType.NODETYPE_INT2RESOLUTION:
                case OctaneNodeType.NODETYPE_LISTINT:
                        nodeSerializer.NodeValueInt3 = m_NodeValueInt3;
                    break;

                case OctaneNodeType.NODETYPE_TEXTURE_IMAGE:
                case OctaneNodeType.NODETYPE_TEXTURE_ALPHAIMAGE:
                case OctaneNodeType.NODETYPE_TEXTURE_FLOATIMAGE:
                    nodeSerializer.NodeValueString = m_NodeValueString;

                    // A packaged image is saved as path + "pkg:" + package, for example
                    // "wood.pngpkg:scene.orbx"; SplitPackageFromNodeValueString reverses this.
                    if (m_Package != "")
                    {
                        nodeSerializer.NodeValueString = nodeSerializer.NodeValueString + PKG_STRING + m_Package;
                    }
                    break;

                case OctaneNodeType.NODETYPE_FLOAT2:
                case OctaneNodeType.NODETYPE_FLOAT3:
                case OctaneNodeType.NODETYPE_INT2:
                case OctaneNodeType.NODETYPE_TEXTURE_GAUSSIANSPECTRUM:
                    break;
            }

            try
            {
                // A parent's entry always comes before its children's entries;
                // CreateNodeFromNodeSerializerArray relies on this to find each parent by number.
                nsArray.NodeSerializerList.Add(nodeSerializer);

                Node childNode = m_FirstChild;
                while (childNode != null)
                {
                    childNode.CreateNodeSerializerArray(nsArray);
                    childNode = childNode.m_NextSibling;
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("CreateNodeSerializerArray", ex);
            }
        }

        /// <summary>
        /// Numbers the tree from this node, serializes it and writes the XML; AssignNodeReferences
        /// must run first because entries refer to parents by number.
        /// </summary>
        public void SaveNodeTreeToXmlFile(String fileName)
        {
            AssignNodeReferences();

            NodeSerializerArrayContainer nsArray = new NodeSerializerArrayContainer();
            nsArray.NodeSerializerList = new List<NodeSerializer>();
            CreateNodeSerializerArray(nsArray);

            // FileMode.Create overwrites an existing file; the stream is closed in the finally
            // block even if serialization throws.
            Stream streamWrite = File.Open(fileName, FileMode.Create);
            try
            {
                XmlSerializer x = new XmlSerializer(nsArray.GetType());
                x.Serialize(streamWrite, nsArray);
            }
            finally
            {
                streamWrite.Close();
            }
        }

        /// <summary>
        /// Reader settings used for both XML loaders: a document containing a DTD is rejected, and
        /// with no resolver no external resources are fetched.
        /// </summary>
        private static XmlReaderSettings CreateSafeXmlReaderSettings()
        {
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.DtdProcessing = DtdProcessing.Prohibit;
            readerSettings.XmlResolver = null;
            return readerSettings;
        }

        /// <summary>
        /// Reads the serializer list and rebuilds nodes in file order. The first entry that yields
        /// a node becomes the root, and later entries are attached under their parent by reference
        /// number. Returns null if any entry sets the fatal error flag.
        /// </summary>
        public static Node LoadNodeTreeFromXmlFile(String fileName)
        {
            Stream streamRead = File.Open(fileName, FileMode.Open);
            Node rootNode = null;
            try
            {
                NodeSerializerArrayContainer nsArray = new NodeSerializerArrayContainer();
                XmlSerializer x = new XmlSerializer(nsArray.GetType());
                nsArray = x.Deserialize(XmlReader.Create(streamRead, CreateSafeXmlReaderSettings())) as NodeSerializerArrayContainer;

                // Cleared before the loop so an error from an earlier load does not abort this
                // one.
                m_FatalErrorLoadingXML = false;

                foreach (NodeSerializer ns in nsArray.NodeSerializerList)
                {
                    // If the first entry yields null, for example because its pin name is empty,
                    // the next entry is tried as the root.
                    if (rootNode == null)
                    {
                        rootNode = Node.CreateNodeFromNodeSerializerArray(null, ns);
                    }
                    else
                    {
                        Node.CreateNodeFromNodeSerializerArray(rootNode, ns);
                    }

                    // Stops at the first failed entry and discards the partial tree.
                    if (m_FatalErrorLoadingXML)
                    {
                        rootNode = null;
                        break;
                    }
                }
            }
            finally
            {
                streamRead.Close();
            }
            return rootNode;
        }

        /// <summary>
        /// Multiplies every "scale" pin in this subtree by the configured texture scaling factor
        /// and pushes nodes that have a native node. With factor 2, (1, 1, 1) becomes (2, 2, 2);
        /// each call multiplies again.
        /// </summary>
        public void AdjustTextureScale()
        {
            if (m_PinName.Length > 0)
            {
                if (m_PinName == "scale")
                {
                    m_NodeValueFloat4.x *= (float)UiManager.GetConfiguration().m_ConfigurationData.LiveDbTextureScaling;
                    m_NodeValueFloat4.y *= (float)UiManager.GetConfiguration().m_ConfigurationData.LiveDbTextureScaling;
                    m_NodeValueFloat4.z *= (float)UiManager.GetConfiguration().m_ConfigurationData.LiveDbTextureScaling;

                    if (m_OctaneApiNode != IntPtr.Zero)
                    {
                        SetOctaneApiNodeValue();
                    }
                }
            }

            Node childNode = m_FirstChild;
            while (childNode != null)
            {
                childNode.AdjustTextureScale();
                childNode = childNode.m_NextSibling;
            }
        }

        /// <summary>
        /// For an image node whose file is missing, searches for a file with the same name and
        /// relinks the node to the first match. Empty paths, packaged textures, existing files and
        /// a configuration with warnings off are left alone.
        /// </summary>
        private void CheckTexturemapExists()
        {
            if (m_OctaneApiNodeType == OctaneNodeType.NODETYPE_TEXTURE_ALPHAIMAGE ||
                m_OctaneApiNodeType == OctaneNodeType.NODETYPE_TEXTURE_FLOATIMAGE ||
                m_OctaneApiNodeType == OctaneNodeType.NODETYPE_TEXTURE_IMAGE)
            {
                if (m_NodeValueString == "")
                {
                    return;
                }

                if (m_Package != "")
                {
                    return;
                }

                if (m_NodeValueString != "" &&
                    File.Exists(m_NodeValueString) == false &&
                    UiManager.Configuration.WarnIfTexturemapsNotFound == true)
                {
                    // The search uses only the file name, so a file moved to any subfolder of the
                    // search folder is found.
                    string fileName = Path.GetFileName(m_NodeValueString);
                    string path = UiManager.Configuration.MissingTexturemapsSearchFolder;
                    string newFilename = "";
                    string[] fileList = new string[0];
                    if (m_SearchMissingTexturemapCancelled == false)
                    {
                        try
                        {
                            // Searches the configured folder and all its subfolders. A folder
                            // without read access shows a message; other failures, such as a
                            // missing folder, go to DisplayException, and the prompt loop below
                            // follows.
                            fileList = Directory.GetFiles(path, fileName, SearchOption.AllDirectories);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            MessageBox.Show("You do not have read access to a folder within the missing texturemaps search path.  Unable to complete search.", 
                                            "Error searching for missing texturemap " + fileName); 
                        }
                        catch (Exception ex)
                        {
                            UiManager.DisplayException("GetFiles", ex);    
                        }
                        // Keeps asking for a folder until a match is found or the user cancels;
                        // each chosen folder is saved as the new search folder before searching.
                        while (fileList.Length == 0 && m_SearchMissingTexturemapCancelled == false)
                        {
                            FolderBrowserDialog folderSelectDialog = new FolderBrowserDialog();
                            folderSelectDialog.Description = fileName + " not found.  Select a seach folder or cancel searching";
                            folderSelectDialog.SelectedPath = UiManager.GetConfiguration().m_ConfigurationData.MissingTexturemapsSearchFolder;
                            if (folderSelectDialog.ShowDialog() == DialogResult.OK)
                            {
                                UiManager.Configuration.MissingTexturemapsSearchFolder = folderSelectDialog.SelectedPath;
                                UiManager.GetConfiguration().SaveSettings();

                                path = UiManager.Configuration.MissingTexturemapsSearchFolder;
                                try
                                {
                                    fileList = Directory.GetFiles(path, fileName, SearchOption.AllDirectories);
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    MessageBox.Show("You do not have read access to a folder within the missing texturemaps search path.  Unable to complete search.",
                                                    "Error searching for missing texturemap " + fileName);
                                }
                                catch (Exception ex)
                                {
                                    UiManager.DisplayException("GetFiles", ex);
                                }
                            }
                            else
                            {
                                // Cancelling sets the static flag, so this and every later missing
                                // texture are left unresolved without prompting.
                                m_SearchMissingTexturemapCancelled = true;
                            }
                        }
                        if (fileList.Length > 0)
                        {
                            // When several files share the name, the first one returned by the
                            // search is used.
                            newFilename = fileList[0];

                            MessageBox.Show("Re-linked " + fileName + " to " + newFilename, "Success");
                        }
                    }
                    // The path changes only when a match was found; the node is not pushed here,
                    // and the caller writes the value afterwards.
                    if (newFilename != "")
                    {
                        m_NodeValueString = newFilename;
                    }

                }
            }
        }

        // a stored image file name is "file" + PKG_STRING + "package" when the image is in an ORBX package
        private void SplitPackageFromNodeValueString()
        {
            // Splits at the first "pkg:" only. Example: "wood.pngpkg:scene.orbx" gives m_Package
            // "scene.orbx" and m_NodeValueString "wood.png". A string without "pkg:" would make
            // IndexOf return -1, so callers check Contains first.
            m_Package = m_NodeValueString.Substring(m_NodeValueString.IndexOf(PKG_STRING) + 4);
            m_NodeValueString = m_NodeValueString.Substring(0, m_NodeValueString.IndexOf(PKG_STRING));
        }

        /// <summary>
        /// Builds one node from a serializer entry, with its native node. It finds the parent by
        /// reference number under rootNode, skips unsaveable or nameless pins and pins the native
        /// parent lacks, copies the value, and plugs the node into the parent's pin. Any exception
        /// sets the fatal error flag and returns null.
        /// </summary>
        public static Node CreateNodeFromNodeSerializerArray(Node rootNode, NodeSerializer ns)
        {
            try
            {
                Node parentNode = null;

                // Find parent node
                if (rootNode != null)
                {
                    // The parent must already be in the tree, which holds because entries are
                    // written in pre-order.
                    parentNode = rootNode.FindNodeByNodeReferenceNumber(ns.ParentNodeReferenceNumber);
                }

                if(IsSaveablePin(ns.PinName, parentNode) == false)
                {
                    return null;
                }

                // An entry with an empty pin name produces no node.
                if(ns.PinName.Length == 0)
                {
                    return null;
                }

                // Create node
                int nodeTypeInt = GetNodeTypeIntFromNodeTypeString(ns.NodeType);

                    // GetNodeTypeIntFromNodeTypeString has already warned when the name is
                    // unknown, so -1 just gives null.
                    if (nodeTypeInt != -1)
                    {
                        // A pin that the current native parent does not have is dropped; camera
                        // imager "fstop" and "ISO" entries are still used before being dropped.
                        if (parentNode != null && OctaneWrapper.NodeHasPin(parentNode.m_OctaneApiNode, ns.PinName) == false)
                        {
                            if (parentNode != null && parentNode.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_CAMERAIMAGER)
                            {
                                if (ns.PinName == "ISO")
                                {
                                    // An "ISO" entry rescales the already loaded "exposure" child
                                    // using the fstop from an earlier entry, but only when
                                    // GetOctaneVersion returns at least the threshold in the code.
                                    // The exposure node must already exist, and the fstop entry
                                    // must come before the ISO entry.
                                    float iso = ns.NodeValueFloat4.x;

                                    // Calculate ISO scale factor
                                    if (OctaneWrapper.GetOctaneVersion() >= 2150000)
                                    {
                                        Node exposureNode = parentNode.GetChildNode("exposure");
                                        exposureNode.m_NodeValueFloat4.x = exposureNode.m_NodeValueFloat4.x / (m_LastFstop * m_LastFstop) * iso * 0.1f * 118.0f / 255.0f;
                                        exposureNode.SetOctaneApiNodeValue();

                                    }
                                }
                                else if (ns.PinName == "fstop")
                                {
                                    // Kept in the static field for a following ISO entry.
                                    m_LastFstop = ns.NodeValueFloat4.x;
                                }
                            }
                            return null;
                        }

                        // The constructor appends the node to the parent's child list, so its
                        // position matches the order of entries in the list.
                        Node newNode = new Node((OctaneNodeType)nodeTypeInt, ns.PinName, parentNode);
                        if (newNode == null)
                        {
                            return null;
                        }

                        // The native node is created before the reference number is set and before
                        // the pin is connected; a parent without the pin turns the node into a
                        // null node here.
                        newNode.CreateOctaneApiNode();
                        newNode.m_NodeReferenceNumber = ns.NodeReferenceNumber;
                        newNode.m_Parent = parentNode;

                        if(newNode.m_Parent != null)
                        {
                            // A null node has a zero handle, which is what is then set into the
                            // parent's pin.
                            OctaneWrapper.SetPinNodeByPinName(newNode.m_Parent.m_OctaneApiNode, newNode.m_PinName, newNode.m_OctaneApiNode);
                        }

                        switch (newNode.m_OctaneApiNodeType)
                        {

                            case OctaneNodeType.NODETYPE_FLOAT:
                            case OctaneNodeType.NODETYPE_FLOATTEXTURE:
                            case OctaneNodeType.NODETYPE_TEXTURE_RGBSPECTRUM:
                                // Only the value member that fits the type is taken from the
                                // entry, just as CreateNodeSerializerArray saved it.
                                newNode.m_NodeValueFloat4 = ns.NodeValueFloat4;
                                break;

                            case OctaneNodeType.NODETYPE_INT:
                            case OctaneNodeType.NODETYPE_BOOL:
                            case OctaneNodeType.NODETYPE_INT2RESOLUTION:
                            case OctaneNodeType.NODETYPE_LISTINT:
                                newNode.m_NodeValueInt3 = ns.NodeValueInt3;
                                break;

                            case OctaneNodeType.NODETYPE_TEXTURE_IMAGE:
                            case OctaneNodeType.NODETYPE_TEXTURE_ALPHAIMAGE:
                            case OctaneNodeType.NODETYPE_TEXTURE_FLOATIMAGE:
                                newNode.m_NodeValueString = ns.NodeValueString;
                                // A value with "pkg:" is split into path and package. A bare file
                                // name with no separator gets the LocalApplicationData
                                // "\OctaneRender for AutoCAD\Favourites\" folder put in front, so
                                // "wood.png" points into that folder.
                                if (newNode.m_NodeValueString.Contains(PKG_STRING))
                                {
                                    newNode.SplitPackageFromNodeValueString();
                                }
                                else if (newNode.m_NodeValueString.Length > 0 && newNode.m_NodeValueString.Contains(Path.DirectorySeparatorChar.ToString())==false)
                                {
                                    newNode.m_NodeValueString = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                                                   "\\OctaneRender for AutoCAD\\Favourites\\" + newNode.m_NodeValueString;
                                }
                                // The existence check runs after the path is completed, so bare
                                // names are looked up in the favourites folder.
                                newNode.CheckTexturemapExists();
                                break;

                            case OctaneNodeType.NODETYPE_FLOAT2:
                            case OctaneNodeType.NODETYPE_FLOAT3:
                            case OctaneNodeType.NODETYPE_INT2:
                            case OctaneNodeType.NODETYPE_TEXTURE_GAUSSIANSPECTRUM:
                                break;
                        }

                        bool IsScaleOfAThinLensCamera = false;

                        if (newNode.m_Parent != null &&
                            newNode.m_Parent.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_THINLENSCAMERA &&
                            newNode.m_PinName == "scale")
                        {
                            IsScaleOfAThinLensCamera = true;
                        }

                        // The thin-lens camera's "scale" pin is never written to the native node,
                        // as in SetOctaneApiNodeValue.
                        if (IsScaleOfAThinLensCamera == false)
                        {
                            newNode.SetOctaneApiNodeValue();
                        }

                        return newNode;
                    }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("CreateNodeFromNodeSerializerArray", ex);
                m_FatalErrorLoadingXML = true;

            }
            return null;
        }

        /// <summary>
        /// Depth-first pre-order search of this subtree; returns the first node with the number, or
        /// null.
        /// </summary>
        private Node FindNodeByNodeReferenceNumber(int nodeReferenceNum)
        {
            if (m_NodeReferenceNumber == nodeReferenceNum)
            {
                return this;
            }

            Node childNode = m_FirstChild;
            while (childNode != null)
            {
                Node result = childNode.FindNodeByNodeReferenceNumber(nodeReferenceNum);
                if (result != null)
                {
                    return result;
                }
                childNode = childNode.m_NextSibling;
            }

            return null;
        }

        /// <summary>
        /// Maps a type name to its row index in ApiNodeTypesStr, which is also its node type
        /// number. On reaching the "end" row, i becomes -2, and the i++ that follows makes it -1,
        /// which ends the loop; a warning is then shown and -1 returned.
        /// </summary>
        public static int GetNodeTypeIntFromNodeTypeString(string nodeTypeStr)
        {
            try
            {
                int i = 0;
                while (i >= 0)
                {
                    if (OctaneWrapper.ApiNodeTypesStr[i, 0] == "end")
                    {
                        i = -2;
                    }
                    else
                    {
                        if (OctaneWrapper.ApiNodeTypesStr[i, 0] == nodeTypeStr)
                        {
                            return i;
                        }
                    }
                    i++;
                }

                MessageBox.Show("Warning: Node type not found for node type str : " + nodeTypeStr);
                return -1;
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("GetNodeTypeIntFromNodeTypeString", ex);
            }
            return -1;
        }

        /// <summary>
        /// Deletes every descendant, then unlinks this node from its siblings and, when it was
        /// first, from the parent's first-child pointer. Each child's call moves this node's
        /// m_FirstChild on to the next sibling, which ends the while loop. The node's own links and
        /// native node are left as they were.
        /// </summary>
        public void DeleteThisAndAllChildNodes()
        {
            try
            {
                Node currentNode = this;
                while(currentNode.m_FirstChild != null)
                {
                    currentNode.m_FirstChild.DeleteThisAndAllChildNodes();
                }

                if (m_PreviousSibling != null)
                {
                    m_PreviousSibling.m_NextSibling = m_NextSibling;
                }

                if (m_NextSibling != null)
                {
                    m_NextSibling.m_PreviousSibling = m_PreviousSibling;
                }

                if (m_Parent != null && m_Parent.m_FirstChild == this)
                {
                    m_Parent.m_FirstChild = m_NextSibling;
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("DeleteThisAndAllChildNodes", ex);
            }
        }

        /// <summary>
        /// Returns a copy in which every character other than ASCII letters, digits, hyphen and
        /// space becomes an underscore. Example: "Wood, Oak/2" becomes "Wood_ Oak_2". Non-ASCII
        /// letters such as accented ones are replaced too, and the input itself is not changed.
        /// </summary>
        public static string CleanseFileName(string inFilename)
        {
            char[] filenameChars = inFilename.ToCharArray();
            for (int i = 0; i < filenameChars.Length; i++)
            {
                if (filenameChars[i] == ',')
                {
                    filenameChars[i] = '_';
                }
                if (filenameChars[i] == '\\')
                {
                    filenameChars[i] = '_';
                }
                if (filenameChars[i] == '/')
                {
                    filenameChars[i] = '_';
                }
                if (filenameChars[i] == ':')
                {
                    filenameChars[i] = '_';
                }

                if (filenameChars[i] < 'A' ||
                    filenameChars[i] > 'Z')
                {
                    if (filenameChars[i] < 'a' ||
                        filenameChars[i] > 'z')
                    {
                        if (filenameChars[i] < '0' ||
                            filenameChars[i] > '9')
                        {
                            if (filenameChars[i] != '-' &&
                                filenameChars[i] != ' ')
                            {
                                filenameChars[i] = '_';
                            }
                        }
                    }
                }
            }

            return new string(filenameChars);
        }

        /// <summary>
        /// True when a defaults XML file exists for the name, built as LocalApplicationData +
        /// defaultsFolder + "\" + cleansed name + ".xml". Any exception is shown and gives false.
        /// </summary>
        public static bool DefaultFileExists(string materialOrViewName)
        {
            try
            {
                string pathNameStr = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                pathNameStr += Node.defaultsFolder;

                string fileName = Node.CleanseFileName(materialOrViewName);
                // Only the exact lowercase name "default rendertarget" is mapped to
                // "rendertarget"; the comparison is case sensitive.
                if(fileName == "default rendertarget")
                {
                    fileName = "rendertarget";
                }

                fileName = pathNameStr + @"\" + fileName;
                fileName += Node.defaultsFileExtension;

                return System.IO.File.Exists(fileName);
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("DefaultFileExists", ex);
            }
            return false;
        }

        /// <summary>
        /// Copies a snapshot of copyNode's subtree into the static clipboard and records its
        /// category. The snapshot is a serializer list, so later edits to the source node do not
        /// change what gets pasted.
        /// </summary>
        public static void SetClipboardNode(Node copyNode)
        {
            NodeSerializerArrayContainer nsArray;

            m_ClipboardNodeCategory = OctaneWrapper.ApiNodeTypesStr[(int)copyNode.m_OctaneApiNodeType, 1];

            m_ClipboardNodes = new NodeSerializerArrayContainer();

            // Store all sub-nodes and stored param values in the root copy node recursively
            copyNode.AssignNodeReferences();

            // Create node serializer array
            nsArray = new NodeSerializerArrayContainer();
            nsArray.NodeSerializerList = new List<NodeSerializer>();
            copyNode.CreateNodeSerializerArray(nsArray);

            // Store node serializer array
            m_ClipboardNodes = nsArray;
        }

        /// <summary>
        /// Pasting is allowed only onto a node of the same category as the copied node, and never
        /// before something has been copied.
        /// </summary>
        public bool CanPasteFromClipboard()
        {
            // Check category
            if (m_ClipboardNodeCategory == "")
            {
                return false;
            }

            if (m_ClipboardNodeCategory == OctaneWrapper.ApiNodeTypesStr[(int)m_OctaneApiNodeType, 1])
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each deletion moves m_FirstChild to the next sibling, so the loop ends when the list is
        /// empty.
        /// </summary>
        public void DeleteAllChildNodes()
        {
            while(m_FirstChild != null)
            {
                m_FirstChild.DeleteThisAndAllChildNodes();
            }
        }

        /// <summary>
        /// Replaces this node's type, value and subtree with the clipboard contents. It creates a
        /// new native node, rebuilds the children from the remaining entries, and reconnects the
        /// native node and tree: through the material or proxy manager for a root, or through the
        /// parent's pin and a new tree node otherwise.
        /// </summary>
        public void PasteFromClipboard()
        {
            try
            {
                if (m_ClipboardNodeCategory == "")
                {                    
                    MessageBox.Show("Error - no node in th eclipboard");
                    return;
                }

                // Delete all sub-nodes in the target
                DeleteAllChildNodes();

                // With the old children gone, clearing numbers leaves only the numbers set from
                // the clipboard, so parent lookups cannot hit stale nodes.
                ClearNodeReferences();

                // Store all sub-nodes and stored param values in the target copy node recursively
                m_OctaneApiNodeType = (OctaneNodeType)GetNodeTypeIntFromNodeTypeString(m_ClipboardNodes.NodeSerializerList[0].NodeType);

                // All three value members are copied from entry 0, whatever its type; only the one
                // that fits the type is used later.
                m_NodeValueFloat4 = m_ClipboardNodes.NodeSerializerList[0].NodeValueFloat4;
                m_NodeValueInt3 = m_ClipboardNodes.NodeSerializerList[0].NodeValueInt3;
                m_NodeValueString = m_ClipboardNodes.NodeSerializerList[0].NodeValueString;
                m_Package = "";
                if (m_NodeValueString != null && m_NodeValueString.Contains(PKG_STRING))
                {
                    SplitPackageFromNodeValueString();
                }

                // This node takes entry 0's number so that entries naming it as parent find this
                // node.
                m_NodeReferenceNumber = m_ClipboardNodes.NodeSerializerList[0].NodeReferenceNumber;

                // The old handle is kept so that the material manager can swap the old native node
                // for the new one.
                IntPtr oldApiNode = m_OctaneApiNode;
                CreateOctaneApiNode();
                SetOctaneApiNodeValue();

                // Entries from index 1 on are the copied node's descendants, in pre-order, so each
                // parent exists before its children.
                for (int j = 1; j < m_ClipboardNodes.NodeSerializerList.Count; j++)
                {
                    NodeSerializer ns = m_ClipboardNodes.NodeSerializerList[j];
                    Node.CreateNodeFromNodeSerializerArray(this, ns);
                }

                // Rebuild tree
                if (m_Parent == null)
                {
                    // A root gets a fresh tree, then the material or proxy manager is pointed at
                    // the new native node.
                    FillTreeView(m_TreeView);
                    if( MaterialManager.NodeIsAMaterial(this))
                    {
                        MaterialManager.ReplaceOctaneApiNode(oldApiNode, m_OctaneApiNode);
                    }
                    else if (ProxyManager.NodeIsAMaterial(this))
                    {
                        ProxyManager.ReplaceOctaneApiNode(m_PinName, this);
                    }
                }
                else
                {
                    // Set internal Octane API node pointers
                    if (m_Parent.m_OctaneApiNode != IntPtr.Zero)
                    {
                        // The new native node is plugged into the parent's pin and pin info is
                        // read again.
                        OctaneWrapper.SetPinNodeByPinName(m_Parent.m_OctaneApiNode, m_PinName, m_OctaneApiNode);
                        StorePinInfo();
                    }

                    TreeNode parentTreeNode = m_Parent.m_TreeNode;
                    TreeNode thisTreeNode = m_TreeNode;

                    // Create tree node
                    m_TreeNode = new TreeNode(m_PinName);
                    m_TreeNode.Tag = this;   // Replaces the node pointer of the tree nodes to the new node
                    SetTreeItemText();
                    // The new tree node is inserted right after the old one and the old one is
                    // removed after the branch is filled, so the pin keeps its place.
                    parentTreeNode.Nodes.Insert(thisTreeNode.Index + 1, m_TreeNode);

                    FillTreeViewBranch();
                    thisTreeNode.Remove();
                    m_TreeView.SelectedNode = m_TreeNode;
                }

                RenderManager.UpdateChangeManager(false);
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("PasteFromClipboard", ex);
            }
        }

        

        /// <summary>
        /// Moves the slider to match its text box. The value is mapped from the pin's range onto
        /// 0..10000, on a log scale when the pin asks for one, and clamped to the slider's bounds.
        /// </summary>
        private void SetSliderValue(TrackBar trackBar)
        {
            try
            {
                TextBox textBox = trackBar.Tag as TextBox;
                // The -999999 sentinel means the type has no numeric text, such as bool or types
                // not listed, and the slider is left alone.
                float v = -999999;
                switch (m_OctaneApiNodeType)
                {
                    case OctaneNodeType.NODETYPE_FLOAT:
                    case OctaneNodeType.NODETYPE_FLOAT2:
                    case OctaneNodeType.NODETYPE_FLOAT3:
                    case OctaneNodeType.NODETYPE_FLOATTEXTURE:
                        v = float.Parse(textBox.Text);
                        break;

                    case OctaneNodeType.NODETYPE_INT:
                    case OctaneNodeType.NODETYPE_INT2:
                    case OctaneNodeType.NODETYPE_INT2RESOLUTION:
                    case OctaneNodeType.NODETYPE_LISTINT:
                        v = (float)int.Parse(textBox.Text);
                        break;

                    case OctaneNodeType.NODETYPE_BOOL:
                        break;
                }
                if (v == -999999)
                {
                    return;
                }

                double oldMin = 0;
                double oldMax = m_SliderMaxValue;
                double newMin;
                double newMax;
                double oldRange;
                double newRange;
                long sliderPos = 0;
                if (m_PinInfo.mUseLogByDefault)
                {
                    // On a log scale a value of 0 goes straight to the left end, since the log of
                    // 0 is not finite.
                    if (v == 0)
                    {
                        sliderPos = 0;
                    }
                    else
                    {
                        // A minimum of 0 is replaced by 0.000001 before taking the log.
                        if (m_PinInfo.mMinValue == 0)
                        {
                            newMin = Math.Log(0.000001);
                        }
                        else
                        {
                            newMin = Math.Log(m_PinInfo.mMinValue);
                        }
                        newMax = Math.Log(m_PinInfo.mMaxValue);

                        oldRange = oldMax - oldMin;
                        newRange = newMax - newMin;
                        // Example: range 0.01..100 and value 1 give (ln 1 - ln 0.01) / (ln 100 -
                        // ln 0.01) = 0.5, so position 5000.
                        sliderPos = (long)(((Math.Log(v) - newMin) / newRange) * oldRange + oldMin);
                    }
                }
                else
                {
                    newMin = m_PinInfo.mMinValue;
                    newMax = m_PinInfo.mMaxValue;

                    oldRange = oldMax - oldMin;
                    newRange = newMax - newMin;
                    // Example: range 0..10 and value 2.5 give 2.5 / 10 * 10000 = 2500.
                    sliderPos = (long)(((v - newMin) / newRange) * oldRange + oldMin);
                }
                
                // The flag keeps Trackbar_ValueChanged from rewriting the text box while the
                // position is set here; values outside the slider's bounds are clamped to its
                // ends.
                m_IgnoreSliderEvent = true;
                if (sliderPos < trackBar.Minimum)
                {
                    trackBar.Value = trackBar.Minimum;
                }
                else if (sliderPos > trackBar.Maximum)
                {
                    trackBar.Value = trackBar.Maximum;
                }
                else
                {
                    trackBar.Value = (int)sliderPos;
                }
                m_IgnoreSliderEvent = false;

                
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("SetSliderValue", ex);
            }
        }

        /// <summary>
        /// Always five decimals with the current culture's separator, for example 2.5 becomes
        /// "2.50000".
        /// </summary>
        private string FormatFloatText(double val)
        {
            string formatStr = "0.00000";

            return val.ToString(formatStr);
        }

        /// <summary>
        /// Maps a slider position back into the pin's range and writes it into the partner text box
        /// as text. That raises the box's TextChanged handler, which is how a drag reaches the
        /// node's value and the native node.
        /// </summary>
        private void Trackbar_ValueChanged(object sender, EventArgs e)
        {
            try
            {
                if (m_IgnoreSliderEvent == true)
                {
                    return;
                }

                TrackBar changedTrackBar = sender as TrackBar;
                TextBox textBox = changedTrackBar.Tag as TextBox;
                double sliderValue = changedTrackBar.Value;

                double oldMin = 0;
                double oldMax = m_SliderMaxValue;
                double newMin;
                double newMax;
                double oldRange;
                double newRange;

                switch (m_OctaneApiNodeType)
                {
                    case OctaneNodeType.NODETYPE_FLOAT:
                    case OctaneNodeType.NODETYPE_FLOAT2:
                    case OctaneNodeType.NODETYPE_FLOAT3:
                    case OctaneNodeType.NODETYPE_FLOATTEXTURE:
                        if (m_PinInfo.mUseLogByDefault)
                        {
                            if (m_PinInfo.mMinValue == 0)
                            {
                                // Float pins with a minimum of 0 use ln(0.000001) as the lower
                                // end, matching SetSliderValue.
                                newMin = Math.Log(0.000001);
                            }
                            else
                            {
                                newMin = Math.Log(m_PinInfo.mMinValue);
                            }
                            newMax = Math.Log(m_PinInfo.mMaxValue);

                            oldRange = oldMax - oldMin;
                            newRange = newMax - newMin;
                            // Example: range 0.01..100 at position 5000 gives exp(ln 0.01 + 9.21 *
                            // 0.5) = exp(0) = 1.
                            sliderValue = (Math.Exp(newMin + newRange * (sliderValue - oldMin) / oldRange));
                        }
                        else
                        {
                            newMin = m_PinInfo.mMinValue;
                            newMax = m_PinInfo.mMaxValue;

                            oldRange = oldMax - oldMin;
                            newRange = newMax - newMin;
                            // Example: range 0..10 at position 2500 gives 0 + 2500 * 10 / 10000 =
                            // 2.5.
                            sliderValue = (newMin + (sliderValue * newRange / oldRange));
                        }
                        textBox.Text = FormatFloatText(sliderValue);
                        break;

                    case OctaneNodeType.NODETYPE_INT:
                    case OctaneNodeType.NODETYPE_INT2:
                    case OctaneNodeType.NODETYPE_INT2RESOLUTION:
                    case OctaneNodeType.NODETYPE_LISTINT:
                        if (m_PinInfo.mUseLogByDefault)
                        {
                            // Int pins with a minimum of 0 use -50 as the log of the lower end.
                            // Position 0 then maps to exp(-50), which truncates to 0, but this
                            // lower end is not the one SetSliderValue uses.
                            if (m_PinInfo.mMinValue == 0)
                            {
                                // This will avoid double log min error
                                newMin = -50;
                            }
                            else
                            {
                                newMin = Math.Log(m_PinInfo.mMinValue);
                            }
                            
                            newMax = Math.Log(m_PinInfo.mMaxValue);

                            oldRange = oldMax - oldMin;
                            newRange = newMax - newMin;
                            sliderValue = (Math.Exp(newMin + newRange * (sliderValue - oldMin) / oldRange));
                        }
                        else
                        {
                            double newMinInt = m_PinInfo.mMinValue;
                            double newMaxInt = m_PinInfo.mMaxValue;

                            oldRange = oldMax - oldMin;
                            newRange = newMaxInt - newMinInt;
                            sliderValue = (newMinInt + (sliderValue * (newRange) / oldRange));
                        }
                        // The mapped value is truncated toward zero before becoming text, so 7.9
                        // shows as 7.
                        textBox.Text = ((int)sliderValue).ToString();
                        break;

                    case OctaneNodeType.NODETYPE_BOOL:
                        break;
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("Trackbar_ValueChanged", ex);
            }
        }

        /// <summary>
        /// Width divided by height as doubles: 2000x1000 gives 2.0. A height of 0 gives infinity
        /// under double division rather than an exception.
        /// </summary>
        private void StoreCurrentAspectRatio()
        {
            m_ResolutionLockAspectRatio = (double)m_NodeValueInt3.x / (double)m_NodeValueInt3.y;
        }

        /// <summary>
        /// String version of SaveNodeTreeToXmlFile: numbers the tree from this node, serializes it,
        /// and returns the XML text.
        /// </summary>
        public string SaveNodeTreeToXmlString()
        {
            AssignNodeReferences();

            NodeSerializerArrayContainer nsArray = new NodeSerializerArrayContainer();
            nsArray.NodeSerializerList = new List<NodeSerializer>();
            CreateNodeSerializerArray(nsArray);

            var stringWriter = new StringWriter();
            XmlSerializer x = new XmlSerializer(nsArray.GetType());
            x.Serialize(stringWriter, nsArray);

            return stringWriter.ToString();
        }

        /// <summary>
        /// String version of LoadNodeTreeFromXmlFile. It does not check the fatal error flag, so
        /// entries that failed are left out and the rest of the tree is still returned.
        /// Deserialization errors show a generic message and return null.
        /// </summary>
        public static Node LoadNodeTreeFromXmlString(string xmlString)
        {
            var stringReader = new StringReader(xmlString);

            try
            {
                NodeSerializerArrayContainer nsArray = new NodeSerializerArrayContainer();
                XmlSerializer x = new XmlSerializer(nsArray.GetType());
                nsArray = x.Deserialize(XmlReader.Create(stringReader, CreateSafeXmlReaderSettings())) as NodeSerializerArrayContainer;

                Node rootNode = null;

                foreach (NodeSerializer ns in nsArray.NodeSerializerList)
                {
                    if (rootNode == null)
                    {
                        rootNode = Node.CreateNodeFromNodeSerializerArray(null, ns);
                    }
                    else
                    {
                        Node.CreateNodeFromNodeSerializerArray(rootNode, ns);
                    }
                }
                return rootNode;
            }
            catch(Exception)
            {
                MessageBox.Show("Error importing Octane node data.");
            }

            return null;
        }

        /// <summary>
        /// Root object for XmlSerializer; the whole tree is this one flat list of serializer
        /// entries.
        /// </summary>
        public class NodeSerializerArrayContainer
        {
            /// <summary>
            /// Names the list element "NodeSerializerList" and each item "NodeSerializer" in the
            /// XML.
            /// </summary>
            [XmlArray("NodeSerializerList")]
            [XmlArrayItem(typeof(NodeSerializer), ElementName = "NodeSerializer")]
            public List<NodeSerializer> NodeSerializerList { get; set; }
        }

    } // end of class Node
} // end of namespace Cysarel.OctaneRender.AutoCADPlugin
