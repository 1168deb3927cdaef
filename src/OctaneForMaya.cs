using System;
using System.Runtime.InteropServices;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
	#region struct/class declarations

	/// <summary>Struct with OctaneDB Material information.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct OctaneDbMaterial
	{
		/// <summary>ID of OctaneDB Material.</summary>
		public int mID;
		/// <summary>ID of OctaneDB Material category the material belongs to.</summary>
		public int mCategoryID;
		/// <summary>Name of the material.</summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string mName;
		/// <summary>Nickname of the material. Can be empty string.</summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string mNickname;
		/// <summary>Copyright info of the material. Can be empty string.</summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string mCopyright;
	}

	/// <summary>Struct with OctaneDB Category information.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct OctaneDbCategory
	{
		/// <summary>ID of OctaneDB Category.</summary>
		public int mID;
		/// <summary>ID of OctaneDB Category's parent. Can be NONE.</summary>
		public int mParentID;
		/// <summary>Type ID of OctaneDB Category. Can be OCT_TYPE_UNKNOWN.</summary>
		public int mTypeID;
		/// <summary>Name of the category.</summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string mName;
	}

	/// <summary>Struct with network render settings.</summary>
	public struct NetRenderSettings
	{
		/// <summary>TCP port for Master-Slave.</summary>
		public int mMasterPort;
		/// <summary>TCP port for Slave daemon.</summary>
		public int mDaemonPort;
		/// <summary>Network interface index for LAN discovery scan.</summary>
		public int mDaemonScanIfaceIx;
		/// <summary>First port of port range for IP scan.</summary>
		public int mScanRange1;
		/// <summary>Last port of port range for IP scan.</summary>
		public int mScanRange2;
	};

	#endregion

	#region dynamic nodegraph specific struct/class/enum declarations

	/// <summary>Octane data type for pin/parameter.</summary>
	public enum OctaneParamType
	{
		/// <summary>Unknown type.</summary>
		PARAMTYPE_UNKNOWN = 0,

		/// <summary>Bool type.</summary>
		PARAMTYPE_BOOL,
		/// <summary>Int type.</summary>
		PARAMTYPE_INT,
		/// <summary>Int pair type.</summary>
		PARAMTYPE_INT2,
		/// <summary>Int 3 components type.</summary>
		PARAMTYPE_INT3,
		/// <summary>Float type.</summary>
		PARAMTYPE_FLOAT,
		/// <summary>Float pair type.</summary>
		PARAMTYPE_FLOAT2,
		/// <summary>Float 3 components type.</summary>
		PARAMTYPE_FLOAT3,
		/// <summary>Float 4 components type.</summary>
		PARAMTYPE_FLOAT4,
    /// <summary>String type.</summary>
    PARAMTYPE_STRING,

		/// <summary>Array of bool type.</summary>
		PARAMTYPE_ARRAY_BOOL,
		/// <summary>Array of int type.</summary>
		PARAMTYPE_ARRAY_INT,
		/// <summary>Array of int pair type.</summary>
		PARAMTYPE_ARRAY_INT2,
		/// <summary>Array of int 3 components type.</summary>
		PARAMTYPE_ARRAY_INT3,
		/// <summary>Array of float type.</summary>
		PARAMTYPE_ARRAY_FLOAT,
		/// <summary>Array of float pair type.</summary>
		PARAMTYPE_ARRAY_FLOAT2,
		/// <summary>Array of float 3 components type.</summary>
		PARAMTYPE_ARRAY_FLOAT3,
		/// <summary>Array of float 4 components type.</summary>
		PARAMTYPE_ARRAY_FLOAT4,
    /// <summary>Array of string type.</summary>
    PARAMTYPE_ARRAY_STRING,
	}

	/// <summary>Node type.</summary>
	public enum OctaneNodeType
	{
		/// <summary>Represents unknown node type.</summary>
		NODETYPE_UNKNOWN = 0,

		/// <summary>Mesh node type.</summary>
		NODETYPE_MESH,
		/// <summary>Geometry material map node type.</summary>
		NODETYPE_GEOMETRY_MATERIAL_MAP,
		/// <summary>Geometry group node type.</summary>
		NODETYPE_GEOMETRY_GROUP,
		/// <summary>Geometry placement node type.</summary>
		NODETYPE_GEOMETRY_PLACEMENT,
		/// <summary>Geometry scatter node type.</summary>
		NODETYPE_GEOMETRY_SCATTER,

		/// <summary>Float node type.</summary>
		NODETYPE_FLOAT,
		/// <summary>Float pair node type.</summary>
		NODETYPE_FLOAT2,
		/// <summary>Float 3 components node type.</summary>
		NODETYPE_FLOAT3,
		/// <summary>Int node type.</summary>
		NODETYPE_INT,
		/// <summary>Int pair node type.</summary>
		NODETYPE_INT2,
		/// <summary>Bool node type.</summary>
		NODETYPE_BOOL,
		/// <summary>Resolution node type.</summary>
		NODETYPE_INT2RESOLUTION,

		/// <summary>Thin lens camera node type.</summary>
		NODETYPE_THINLENSCAMERA,
		/// <summary>Daylight environment node type.</summary>
		NODETYPE_DAYLIGHTENVIRONMENT,

		/// <summary>Camera imager node type.</summary>
		NODETYPE_CAMERAIMAGER,

		/// <summary>Glossy material node type.</summary>
		NODETYPE_MATERIAL_GLOSSY,
		/// <summary>Diffuse material node type.</summary>
		NODETYPE_MATERIAL_DIFFUSE,
		/// <summary>Specular material node type.</summary>
		NODETYPE_MATERIAL_SPECULAR,
		/// <summary>Mix material node type.</summary>
		NODETYPE_MATERIAL_MIX,
		/// <summary>Portal material node type.</summary>
		NODETYPE_MATERIAL_PORTAL,

		/// <summary>Camera response distribution node type.</summary>
		NODETYPE_CAMERARESPONSEDIST,

		/// <summary>Perlin noise texture node type.</summary>
		NODETYPE_TURBULENCETEXTURE,

		/// <summary>PMC kernel node type.</summary>
		NODETYPE_PMCKERNEL,
		/// <summary>Direct lighting kernel node type.</summary>
		NODETYPE_DIRECTLIGHTINGKERNEL,
		/// <summary>Path tracing kernel node type.</summary>
		NODETYPE_PATHTRACINGKERNEL,
		/// <summary>Info channel kernel node type.</summary>
		NODETYPE_INFOCHANNELKERNEL,

		/// <summary>Transform node type.</summary>
		NODETYPE_TRANSFORM,
		/// <summary>Scale node type.</summary>
		NODETYPE_TRANSFORM_SCALE,
		/// <summary>Rotation node type.</summary>
		NODETYPE_TRANSFORM_ROTATION,

		/// <summary>Orientation of the Sun node type.</summary>
		NODETYPE_FLOAT3DAYLIGHTSYSTEM,

		/// <summary>Float texture node type.</summary>
		NODETYPE_FLOATTEXTURE,

		/// <summary>Gaussian spectrum texture node type.</summary>
		NODETYPE_TEXTURE_GAUSSIANSPECTRUM,
		/// <summary>RGB spectrum texture node type.</summary>
		NODETYPE_TEXTURE_RGBSPECTRUM,
		/// <summary>Image texture node type.</summary>
		NODETYPE_TEXTURE_IMAGE,
		/// <summary>Alpha image texture node type.</summary>
		NODETYPE_TEXTURE_ALPHAIMAGE,
		/// <summary>Float image texture node type.</summary>
		NODETYPE_TEXTURE_FLOATIMAGE,
		/// <summary>Environment texture node type.</summary>
		NODETYPE_TEXTUREENVIRONMENT,
		/// <summary>Texture mix node type.</summary>
		NODETYPE_TEXTURE_MIX,
		/// <summary>Texture multiplication node type.</summary>
		NODETYPE_TEXTURE_MULTIPLY,
		/// <summary>Texture cosine mix node type.</summary>
		NODETYPE_TEXTURE_COSINEMIX,
		/// <summary>Texture value clamp node type.</summary>
		NODETYPE_TEXTURE_CLAMP,
		/// <summary>Texture sine wave node type.</summary>
		NODETYPE_TEXTURE_SINEWAVE,
		/// <summary>Texture triangle wave node type.</summary>
		NODETYPE_TEXTURE_TRIANGLEWAVE,
		/// <summary>Texture saw wave node type.</summary>
		NODETYPE_TEXTURE_SAWWAVE,
		/// <summary>Texture checkerboard node type.</summary>
		NODETYPE_TEXTURE_CHECKS,
		/// <summary>Invert node type.</summary>
		NODETYPE_TEXTURE_INVERT,
		/// <summary>Marble texture node type.</summary>
		NODETYPE_TEXTURE_MARBLE,
		/// <summary>RGB Fractal texture node type.</summary>
		NODETYPE_TEXTURE_RGFRACTAL,
		/// <summary>Texture gradient node type.</summary>
		NODETYPE_TEXTURE_GRADIENT,
    /// <summary>Texture falloff node type.</summary>
    NODETYPE_TEXTURE_FALLOFF,
    /// <summary>Texture Color Correct node type.</summary>
    NODETYPE_TEXTURE_COLOR_CORRECT,

		/// <summary>Emission null node type.</summary>
		NODETYPE_EMISSION_NULL,
		/// <summary>Black body emission node type.</summary>
		NODETYPE_EMISSION_BLACKBODY,
		/// <summary>Emission texture node type.</summary>
		NODETYPE_EMISSION_TEXTURE,

		/// <summary>Octane Render application preferences node type.</summary>
		NODETYPE_APPLICATIONPREFERENCES,

		/// <summary>Render target node type.</summary>
		NODETYPE_RENDER_TARGET,

		/// <summary>Int list node type.</summary>
		NODETYPE_LISTINT,

		/// <summary>Absorption medium node type.</summary>
		NODETYPE_MEDIUM_ABSORPTION,
		/// <summary>Scattering medium node type.</summary>
		NODETYPE_MEDIUM_SCATTERING,

		/// <summary>Schlick phase function node type.</summary>
		NODETYPE_PHASEFUNCTION_SCHLICK,

		/// <summary>Post processing effects node type.</summary>
		NODETYPE_POSTPROCESSING,

		/// <summary>Panoramic camera node type.</summary>
		NODETYPE_PANORAMIC_CAMERA,

    /// <summary>Texture Dirt node type.</summary>
    NODETYPE_TEXTURE_DIRT,

		/// <summary>Object layer map node type.</summary>
		NT_OBJECTLAYER_MAP,
		/// <summary>Object layer node type.</summary>
		NT_OBJECTLAYER,

    /// <summary>Transform 2D node type.</summary>
    NT_TRANSFORM_2D,
    /// <summary>Transform Value node type.</summary>
    NT_TRANSFORM_VALUE,

    /// <summary>Annotation node type.</summary>
    NT_ANNOTATION,

		/// <summary>Kern material preview node type.</summary>
		NT_KERN_MATPREVIEW,

    /// <summary>
    /// These members have no explicit values. Each takes the previous value plus one, so inserting
    /// or removing any member above this point renumbers everything that follows.
    /// </summary>
    NT_PROJECT_SETTINGS,
    NT_REMOTE_APP_PREFS,
    NT_SPLIT_PANE,
    NT_WORK_PANE,

    /// <summary>Transform projection node type.</summary>
    NT_PROJ_CYLINDRICAL,
    /// <summary>
    /// The projection members from NT_PROJ_CYLINDRICAL to NT_PROJ_BOX are consecutive. A range test
    /// between those two covers all six only while they stay adjacent and in this order.
    /// </summary>
    NT_PROJ_LINEAR,
    NT_PROJ_PERSPECTIVE,
    NT_PROJ_SPHERICAL,
    NT_PROJ_UVW,
    NT_PROJ_BOX,

    /// <summary>Displacment node type.</summary>
    NODETYPE_DISPLACEMENT,

    /// <summary>
    /// The prefix differs from its neighbours, but the value still follows declaration order like
    /// the rest.
    /// </summary>
    NODETYPE_TEX_RANDOMCOLOR,

    /// <summary>Import alembic prefs node type.</summary>
    NT_IMPORT_ALEMBIC_PREFS,
    /// <summary>Import OBJ prefs node type.</summary>
    NT_IMPORT_OBJ_PREFS,
    /// <summary>String node type.</summary>
    NT_STRING,
    /// <summary>Script Input node type.</summary>
    NT_SCRIPT_INPUT,
    /// <summary>Render Passes node type.</summary>
    NT_RENDER_PASSES,
    /// <summary>Tex Noise node type.</summary>
    NT_TEX_NOISE,
    /// <summary>
    /// NT_FILE is the last implicitly numbered member. New members belong above this line, ahead of
    /// the alias that follows.
    /// </summary>
    NT_FILE,
    /// <summary>
    /// NT_CAM reuses the value of NODETYPE_RENDER_TARGET, which is 56 by declaration order, so both
    /// names are one value. A switch cannot list both as case labels, and Enum.ToString on 56 may
    /// return either name. Because an explicit initializer restarts counting, a member added after
    /// this line would get 57 and collide with NODETYPE_LISTINT.
    /// </summary>
    NT_CAM = NODETYPE_RENDER_TARGET,
  }

	#endregion

  #region dynamic geometry specific struct/class/enum declarations

  /// <summary>
  /// With no StructLayout attribute, a C# struct still gets sequential layout, so the declaration
  /// order is the memory order. Every field is a four-byte uint or float, so the struct is
  /// blittable, and reordering, adding or removing a field changes its binary shape.
  /// </summary>
  struct OctaneResultStatistics
  {
    /// <summary>
    /// The field is unsigned, so subtracting a larger value wraps to a large number instead of
    /// going negative.
    /// </summary>
    public uint sizeX;
    public uint sizeY;

    /// <summary>
    /// Both sample counts are unsigned. Convert to float before dividing them for a progress ratio,
    /// because integer division truncates. For example, 128 of 512 gives 0.25 as float but 0 as
    /// uint.
    /// </summary>
    public uint samplesPerPixel;
    /// <summary>
    /// Any ratio taken against this field must guard against zero. Dividing by a float zero gives
    /// infinity or NaN, and dividing by an integer zero throws.
    /// </summary>
    public uint maxSamplesPerPixel;

    /// <summary>
    /// Unlike the counters, this field and renderTime are floats, so they can hold fractional
    /// values.
    /// </summary>
    public float samplesPerSecond;
    public float renderTime;

    /// <summary>
    /// The field is an unsigned 32-bit counter, so it wraps to 0 after 4294967295.
    /// </summary>
    public uint changeLevel;
  }

  #endregion

  #region dynamic nodegraph specific struct/class/enum declarations

  /// <summary>Type of node pin.</summary>
  public enum PinType
  {
    /// <summary>Unknown pin type.</summary>
    PINTYPE_UNKNOWN = 0,

    /// <summary>Pin of bool type.</summary>
    PINTYPE_BOOL,
    /// <summary>Pin of float type.</summary>
    PINTYPE_FLOAT,
    /// <summary>Pin of int type.</summary>
    PINTYPE_INT,
    /// <summary>Pin of transform type.</summary>
    PINTYPE_TRANSFORM,
    /// <summary>Pin of texture type.</summary>
    PINTYPE_TEXTURE,
    /// <summary>Pin of emission type.</summary>
    PINTYPE_EMISSION,
    /// <summary>Pin of material type.</summary>
    PINTYPE_MATERIAL,
    /// <summary>Pin of camera type.</summary>
    PINTYPE_CAMERA,
    /// <summary>Pin of environment type.</summary>
    PINTYPE_ENVIRONMENT,
    /// <summary>Pin of imager type.</summary>
    PINTYPE_IMAGER,
    /// <summary>Pin of kernel type.</summary>
    PINTYPE_KERNEL,
    /// <summary>Pin of geometry type.</summary>
    PINTYPE_GEOMETRY,

    /// <summary>Pin of medium type.</summary>
    PINTYPE_MEDIUM,

    /// <summary>Pin of phase function type.</summary>
    PINTYPE_PHASEFUNCTION,

    /// <summary>Pin of missing type.</summary>
    PT_MISSING,
    /// <summary>Pin of enumeration type.</summary>
    PT_ENUM,

    /// <summary>Pin of object layer type.</summary>
    PT_OBJECTLAYER,

    /// <summary>Pin of post processing type.</summary>
    PT_POSTPROCESSING,

    /// <summary>Pin of render target type.</summary>
    PT_RENDERTARGET,

    /// <summary>Pin of work pane type.</summary>
    PT_WORK_PANE,

    /// <summary>Pin of projection type type.</summary>
    PT_PROJECTION,

    /// <summary>Pin of displacement type.</summary>
    PINTYPE_DISPLACEMENT,

    /// <summary>Pin of string type.</summary>
    PT_STRING,
    /// <summary>Pin of render passes type.</summary>
    PT_RENDER_PASSES,
  }

  /// <summary>Details about node pin.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct PinInfo
  {
    /// <summary>Pin type.</summary>
    public PinType mType;
    /// <summary>Number of components.</summary>
    public int mComponentCount;
    /// <summary>Default values.</summary>
    public Float4 mDefaultValues;
    /// <summary>Minimum value.</summary>
    public float mMinValue;
    /// <summary>Maximum value.</summary>
    public float mMaxValue;
    /// <summary>
    /// A C# bool marshals by default as a four-byte Win32 BOOL. I1 keeps it to one byte, so this
    /// field and the ones after it stay at the offsets the native struct expects.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool mIsLogLinCapable;
    /// <summary>
    /// Also one byte, for the same reason. Dropping either attribute shifts mFullPinName and
    /// changes the marshalled size of PinInfo.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool mUseLogByDefault;

    /// <summary>Full name of the pin including name and type.</summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
    public string mFullPinName;
  };

	/// <summary>Native Win32 BITMAP struct.</summary>
	public struct HBITMAP__
	{
		/// <summary>Unused field of native struct.</summary>
		public int unused;
	}

  #endregion
}
