/*
 * Declares the wrapper library's native functions as static externs, grouped into node graph,
 * values, mesh upload, render control, start-up and devices, and holds lookup tables for node
 * types and camera responses. Every import is cdecl with ANSI strings. The three functions that
 * return C strings, for pin names, string attributes and device names, are imported privately as
 * IntPtr and wrapped by public methods that copy the text into managed strings. On first use the
 * static fields are built in order, and m_NodeIcon is derived from the node type table through
 * CategoryIcon.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    /// <summary>P/Invoke bindings to the OctaneRender wrapper library (HostManager.m_WrapperDll) and the node type tables.</summary>
    public static class OctaneWrapper
    {
        /// <summary>
        /// Under cdecl the caller pops the arguments; every import must match the convention the
        /// library was built with, or the stack is left unbalanced after each call.
        /// </summary>
        private const CallingConvention Cdecl = CallingConvention.Cdecl;
        /// <summary>
        /// With ANSI, each managed string argument is copied into a null-terminated single-byte
        /// buffer in the system code page for the length of the call, so characters outside that
        /// code page reach the library as replacements.
        /// </summary>
        private const CharSet Ansi = CharSet.Ansi;

        // Graph / nodes
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern IntPtr CreateNode(int nodeType);
        /// <summary>
        /// Node handles are opaque IntPtr values passed through unchanged, the node type goes as a
        /// plain int, and the pin name as an ANSI string.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern IntPtr CreateInternalNode(IntPtr parent, string pinName, int nodeType);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void CopyInternalNode(IntPtr dstNode, string pinName, IntPtr srcNode);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetName(IntPtr node, string name);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern int GetNodeType(IntPtr node);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern int GetPinCount(IntPtr node);
        /// <summary>
        /// This is imported as IntPtr rather than string because a string return makes the
        /// marshaller free the native buffer with CoTaskMemFree after copying it; here the pointer
        /// is taken as is and copied by GetPinName.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi, EntryPoint = "GetPinName")]
        private static extern IntPtr GetPinNameNative(IntPtr node, int pinIx);
        /// <summary>
        /// PtrToStringAnsi reads up to the first null byte, and a null pointer from the library
        /// yields null rather than an empty string.
        /// </summary>
        public static string GetPinName(IntPtr node, int pinIx) { return Marshal.PtrToStringAnsi(GetPinNameNative(node, pinIx)); }
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern IntPtr GetPinNode(IntPtr node, int pinIx);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern IntPtr GetPinNodeByName(IntPtr node, string pin);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetPinNodeByPinName(IntPtr node, string pin, IntPtr child);
        /// <summary>
        /// A pin can be addressed either by name, as an ANSI string, or by its integer position
        /// pinIx, which is passed as is.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetPinNodeByPinNumber(IntPtr node, int pinIx, IntPtr child);
        /// <summary>
        /// The bool comes back as one byte (I1); without this the marshaller would read a 4-byte
        /// Win32 BOOL and pick up whatever sits in the upper three bytes.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool NodeHasPin(IntPtr node, string pin);
        /// <summary>
        /// ref passes the address of the caller's PinInfo so the library fills it in place, which
        /// means its field layout has to match the native struct.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void GetPinInfo(IntPtr parentNode, string pinName, ref PinInfo info);

        // Values / attributes
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetFloat4Param(IntPtr node, int index, Float4 value);
        /// <summary>
        /// Set passes the Float4 by value, copied onto the call stack, while Get passes it by ref
        /// for the library to write into.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void GetFloat4Param(IntPtr node, int index, ref Float4 value);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetInt3Param(IntPtr node, int index, Int3 value);
        /// <summary>
        /// Int3 follows the same pairing: by value to set, by ref to read back.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void GetInt3Param(IntPtr node, int index, ref Int3 value);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetStringAttribute(IntPtr node, string attr, string value);
        /// <summary>
        /// Uses the same IntPtr-and-copy pattern as GetPinName.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi, EntryPoint = "GetStringAttribute")]
        private static extern IntPtr GetStringAttributeNative(IntPtr node, string attr);
        public static string GetStringAttribute(IntPtr node, string attr) { return Marshal.PtrToStringAnsi(GetStringAttributeNative(node, attr)); }

        // Mesh upload
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern IntPtr CreateObjectMesh();
        /// <summary>
        /// Arrays go as a ref to their first element plus an element count, and the runtime pins
        /// the array during the call; a caller writes, for example, SetVerticesPerPoly(mesh, ref
        /// counts[0], counts.Length). An empty array has no element 0, so taking ref counts[0]
        /// throws IndexOutOfRangeException before the library is reached.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetVerticesPerPoly(IntPtr mesh, ref int first, int count);
        /// <summary>
        /// ApiVector is three sequential floats of 12 bytes in all, so count = 8 covers 96 bytes
        /// starting at first.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetVertices(IntPtr mesh, ref ApiVector first, int count);
        /// <summary>
        /// count is in elements, not bytes, and must not exceed the elements from first to the end
        /// of the array, since the library reads that many ints from that address.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetPolyVertexIndices(IntPtr mesh, ref int first, int count);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetNormals(IntPtr mesh, ref ApiVector first, int count);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetPolyNormalIndices(IntPtr mesh, ref int first, int count);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetUvws(IntPtr mesh, ref ApiVector first, int count);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetPolyUvwIndices(IntPtr mesh, ref int first, int count);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetPolyMaterialIndices(IntPtr mesh, ref int first, int count);
        /// <summary>
        /// This takes an array of native string pointers. The marshaller doesn't convert strings
        /// inside an IntPtr array, so each element must already point at a null-terminated string
        /// that stays valid through the call.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetMaterialNames(IntPtr mesh, ref IntPtr first, int count);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void EvaluateMesh(IntPtr mesh);

        // Render control
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetRenderTargetNode(IntPtr renderTarget);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void StartRendering();
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void RestartRendering();
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void PauseRendering();
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void ContinueRendering();
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void StopRendering();
        /// <summary>
        /// Declared internal, so only code in this assembly can call it; the statistics struct is
        /// filled through the ref.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        internal static extern void GetRenderStatistics(ref OctaneResultStatistics stats);
        /// <summary>
        /// [Out] on an int[] passes a pointer into the pinned array for the library to write into.
        /// The array's length isn't passed, so its size has to cover whatever is written for the
        /// given width and height.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetRenderImage([Out] int[] argb, int width, int height);
        /// <summary>
        /// The bool argument also goes as a single byte (I1).
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetRenderRegion([MarshalAs(UnmanagedType.I1)] bool active, int x, int y, int width, int height);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetRenderPass(int pass);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern float PickFocus(int x, int y);
        /// <summary>
        /// The colour comes back through the ref Float4.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void PickWhiteBalance(int x, int y, ref Float4 color);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern IntPtr PickMaterial(int x, int y);

        // Start-up / project / materials
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SharedStart(string pluginId);
        /// <summary>
        /// Takes no arguments, so no managed delegate is handed over for a callback.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void RegisterLogCallback();
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void ResetProject();
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void ClearLastLogError();
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern int GetOctaneVersion();
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern IntPtr LoadMaterialFromOCS(string path);

        // Devices
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern int GetDeviceCount();
        /// <summary>
        /// Device names use the same IntPtr-and-copy pattern; dev is an int index passed as is.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi, EntryPoint = "GetDeviceName")]
        private static extern IntPtr GetDeviceNameNative(int dev);
        public static string GetDeviceName(int dev) { return Marshal.PtrToStringAnsi(GetDeviceNameNative(dev)); }
        /// <summary>
        /// The device getters and setters marshal bool as a single byte in both directions.
        /// </summary>
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetDeviceRenderActivity(int dev);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetDeviceUsesRenderPriority(int dev);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetDeviceRenderActivity(int dev, [MarshalAs(UnmanagedType.I1)] bool active);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SetDeviceUsesRenderPriority(int dev, [MarshalAs(UnmanagedType.I1)] bool usePriority);
        [DllImport(HostManager.m_WrapperDll, CallingConvention = Cdecl, CharSet = Ansi)]
        public static extern void SaveDeviceRenderConfig();

        /// <summary>One row per OctaneNodeType ordinal: type id (saved in XML), category, display name; then "end".</summary>
        public static string[,] ApiNodeTypesStr = new string[,]
        {
            { "NT_UNKNOWN", "Unknown", "Unknown" },                                    // 0
            { "NT_GEO_MESH", "Geometry", "Mesh" },
            { "NT_GEO_MATERIAL_MAP", "Geometry", "Material Map" },
            { "NT_GEO_GROUP", "Geometry", "Geometry Group" },
            { "NT_GEO_PLACEMENT", "Geometry", "Placement" },
            { "NT_GEO_SCATTER", "Geometry", "Scatter" },                              // 5
            { "NT_FLOAT", "Float", "Float Value" },
            { "NT_FLOAT2", "Float2", "Float Pair" },
            { "NT_FLOAT3", "Float3", "Float Triple" },
            { "NT_INT", "Int", "Int Value" },
            { "NT_INT2", "Int", "Int Pair" },                                         // 10
            { "NT_BOOL", "Bool", "Bool Value" },
            { "NT_INT2_RESOLUTION", "Int", "Resolution" },
            { "NT_CAM_THINLENS", "Camera", "Thin Lens Camera" },
            { "NT_ENV_DAYLIGHT", "Environment", "Daylight Environment" },
            { "NT_IMAGER_CAMERA", "Imager", "Camera Imager" },                        // 15
            { "NT_MAT_GLOSSY", "Material", "Glossy Material" },
            { "NT_MAT_DIFFUSE", "Material", "Diffuse Material" },
            { "NT_MAT_SPECULAR", "Material", "Specular Material" },
            { "NT_MAT_MIX", "Material", "Mix Material" },
            { "NT_MAT_PORTAL", "Material", "Portal Material" },                       // 20
            { "NT_CAMERA_RESPONSE", "Response", "Camera Response" },
            { "NT_TEX_TURBULENCE", "Texture", "Turbulence Texture" },
            { "NT_KERN_PMC", "Kernel", "PMC Kernel" },
            { "NT_KERN_DIRECTLIGHTING", "Kernel", "Direct Lighting Kernel" },
            { "NT_KERN_PATHTRACING", "Kernel", "Path Tracing Kernel" },               // 25
            { "NT_KERN_INFOCHANNEL", "Kernel", "Info Channel Kernel" },
            { "NT_TRANSFORM_3D", "Transform", "3D Transformation" },
            { "NT_TRANSFORM_SCALE", "Transform", "Scale" },
            { "NT_TRANSFORM_ROTATION", "Transform", "Rotation" },
            { "NT_SUN_DIRECTION", "SunDirection", "Daylight System" },                // 30
            { "NT_TEX_FLOAT", "Texture", "Float Texture" },
            { "NT_TEX_GAUSSIANSPECTRUM", "Texture", "Gaussian Spectrum" },
            { "NT_TEX_RGB", "Texture", "RGB Spectrum" },
            { "NT_TEX_IMAGE", "Texture", "Image Texture" },
            { "NT_TEX_ALPHAIMAGE", "Texture", "Alpha Image Texture" },                // 35
            { "NT_TEX_FLOATIMAGE", "Texture", "Float Image Texture" },
            { "NT_ENV_TEXTURE", "Environment", "Texture Environment" },
            { "NT_TEX_MIX", "Texture", "Mix Texture" },
            { "NT_TEX_MULTIPLY", "Texture", "Multiply Texture" },
            { "NT_TEX_COSINEMIX", "Texture", "Cosine Mix Texture" },                  // 40
            { "NT_TEX_CLAMP", "Texture", "Clamp Texture" },
            { "NT_TEX_SINEWAVE", "Texture", "Sine Wave Texture" },
            { "NT_TEX_TRIANGLEWAVE", "Texture", "Triangle Wave Texture" },
            { "NT_TEX_SAWWAVE", "Texture", "Saw Wave Texture" },
            { "NT_TEX_CHECKS", "Texture", "Checks Texture" },                         // 45
            { "NT_TEX_INVERT", "Texture", "Invert Texture" },
            { "NT_TEX_MARBLE", "Texture", "Marble Texture" },
            { "NT_TEX_RIDGEDFRACTAL", "Texture", "Ridged Fractal Texture" },
            { "NT_TEX_GRADIENT", "Texture", "Gradient Texture" },
            { "NT_TEX_FALLOFF", "Texture", "Falloff Texture" },                       // 50
            { "NT_TEX_COLORCORRECTION", "Texture", "Color Correction" },
            { "NT_EMIS_NULL", "Emission", "Null Emission" },
            { "NT_EMIS_BLACKBODY", "Emission", "Blackbody Emission" },
            { "NT_EMIS_TEXTURE", "Emission", "Texture Emission" },
            { "NT_APP_PREFS", "Preferences", "Application Preferences" },             // 55
            { "NT_RENDERTARGET", "RenderTarget", "Render Target" },
            { "NT_LISTINT", "Int", "Enumeration" },
            { "NT_MED_ABSORPTION", "Medium", "Absorption Medium" },
            { "NT_MED_SCATTERING", "Medium", "Scattering Medium" },
            { "NT_PHASE_SCHLICK", "PhaseFunction", "Schlick Phase Function" },        // 60
            { "NT_POSTPROCESSING", "PostProc", "Post Processing" },
            { "NT_CAM_PANORAMIC", "Camera", "Panoramic Camera" },
            { "NT_TEX_DIRT", "Texture", "Dirt Texture" },
            { "NT_OBJECTLAYER_MAP", "ObjectLayer", "Object Layer Map" },
            { "NT_OBJECTLAYER", "ObjectLayer", "Object Layer" },                      // 65
            { "NT_TRANSFORM_2D", "Transform", "2D Transformation" },
            { "NT_TRANSFORM_VALUE", "Transform", "Transform Value" },
            { "NT_ANNOTATION", "Annotation", "Annotation" },
            { "NT_KERN_MATPREVIEW", "MaterialPreview", "Material Preview Kernel" },
            { "NT_PROJECT_SETTINGS", "Preferences", "Project Settings" },             // 70
            { "NT_REMOTE_APP_PREFS", "Preferences", "Remote Preferences" },
            { "NT_SPLIT_PANE", "Pane", "Split Pane" },
            { "NT_WORK_PANE", "Pane", "Work Pane" },
            { "NT_PROJ_CYLINDRICAL", "Projection", "Cylindrical Projection" },
            { "NT_PROJ_LINEAR", "Projection", "XYZ to UVW Projection" },             // 75
            { "NT_PROJ_PERSPECTIVE", "Projection", "Perspective Projection" },
            { "NT_PROJ_SPHERICAL", "Projection", "Spherical Projection" },
            { "NT_PROJ_UVW", "Projection", "Mesh UV Projection" },
            { "NT_PROJ_BOX", "Projection", "Box Projection" },
            { "NT_DISPLACEMENT", "Displacement", "Displacement" },                    // 80
            { "NT_TEX_RANDOMCOLOR", "Texture", "Random Color Texture" },
            { "NT_IMPORT_ALEMBIC_PREFS", "Preferences", "Alembic Import Preferences" },
            { "NT_IMPORT_OBJ_PREFS", "Preferences", "OBJ Import Preferences" },
            { "NT_STRING", "String", "String" },
            { "NT_SCRIPT_INPUT", "Script", "Script Input" },                          // 85
            { "NT_RENDER_PASSES", "RenderPasses", "Render Passes" },
            { "NT_TEX_NOISE", "Texture", "Noise Texture" },
            { "NT_FILE", "File", "File" },                                            // 88
            { "end", "", "" }
        };

        /// <summary>Camera response curves: id to name, in display order.</summary>
        public static Dictionary<int, string> ResponseCodes = new Dictionary<int, string>()
        {
            { 400, "Linear" },
            { 99, "Agfacolor Futura 100CD" },
            { 100, "Agfacolor Futura 200CD" },
            { 101, "Agfacolor Futura 400CD" },
            { 105, "Agfacolor HDC 100 plusCD" },
            { 110, "Agfachrome CTPrecisa 100CD" },
            { 118, "Agfachrome RSX2 050CD" },
            { 150, "Kodak Ektachrome 100 plusCD" },
            { 160, "Kodak Max Zoom 800CD" },
            { 180, "Kodak Portra 160NCCD" },
            { 200, "Fujifilm Velvia 50CD" },
            { 210, "Polaroid 690CD" },
            { 300, "Gamma 2.2" }
        };

        /// <summary>Number of (placeholder) images the node tree views' ImageList must hold.</summary>
        public const int NodeIconCount = 12;

        /// <summary>
        /// Maps a category from column 1 of ApiNodeTypesStr to an image index from 0 to 11, which
        /// fits the 12 images of NodeIconCount. The match is case-sensitive, so "Texture" gives 2
        /// while "texture" falls to 0.
        /// </summary>
        private static int CategoryIcon(string category)
        {
            switch (category)
            {
                case "Material": return 1;
                case "Texture": return 2;
                // The plain value categories share one icon, SunDirection and String among them.
                case "Float": case "Float2": case "Float3": case "Int": case "Bool": case "SunDirection": case "String": return 3;
                case "Camera": return 4;
                case "Environment": return 5;
                case "Imager": case "PostProc": case "RenderPasses": case "Response": return 6;
                case "Kernel": case "MaterialPreview": return 7;
                case "Geometry": case "ObjectLayer": return 8;
                case "Transform": case "Projection": return 9;
                case "Emission": case "Medium": case "Displacement": case "PhaseFunction": return 10;
                case "RenderTarget": return 11;
                // Unknown and every category not listed here, namely Preferences, Annotation,
                // Pane, Script, File and the end row's empty string, get image 0.
                default: return 0;
            }
        }

        /// <summary>
        /// Static field initialisers run in the order they appear, so ApiNodeTypesStr already
        /// exists when m_NodeIcon calls this. Moving m_NodeIcon above the table would hand this
        /// method a null table and fail the class's initialisation.
        /// </summary>
        private static Dictionary<OctaneNodeType, int> CreateNodeIcons()
        {
            Dictionary<OctaneNodeType, int> icons = new Dictionary<OctaneNodeType, int>();
            // Each value defined in OctaneNodeType is used by its integer as a row index, so each
            // must lie within the table's 90 rows (0..89); one out of range throws during
            // initialisation. For example, a type numbered 17 reads category Material and gets
            // image 1.
            foreach (OctaneNodeType type in Enum.GetValues(typeof(OctaneNodeType)))
            {
                // The indexer is used instead of Add, so two enum names sharing one value write
                // the same key twice without throwing.
                icons[type] = CategoryIcon(ApiNodeTypesStr[(int)type, 1]);
            }
            return icons;
        }

        /// <summary>Tree view ImageIndex per node type.</summary>
        public static Dictionary<OctaneNodeType, int> m_NodeIcon = CreateNodeIcons();
    }
}
