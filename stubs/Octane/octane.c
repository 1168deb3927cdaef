/*
 * Stand-in for the OctaneRender engine library (Octane2WrapperADemo.dll) that OctaneRender for AutoCAD
 * calls through src/OctaneWrapper.cs. It is NOT the OctaneRender engine: a plain node graph, a flat
 * z-buffer rasteriser (no path tracing, no textures), two stand-in devices and a tiny XML material reader.
 *
 * Material file read by LoadMaterialFromOCS (the stand-in's own plain XML, not Octane's ORBX/OCS format):
 *   <?xml version="1.0"?>                                    (optional)
 *   <material type="16" name="Red glossy">                   root: a Material type (16..20)
 *     <pin name="diffuse" type="33" value="0.8 0.1 0.1"/>    a new node of that type on the pin
 *     <pin name="roughness" type="31" value="0.2"/>          value  = Float4 param (1..4 floats, rest 0)
 *     <pin name="smooth" type="11" ivalue="1"/>              ivalue = Int3 param (1..3 ints, rest 0)
 *     <pin name="bump" type="36" filename="/maps/b.png">     filename, package = string attributes
 *       <pin name="power" type="31" value="1"/>              pins nest to any depth
 *     </pin>
 *     <pin name="emission" type="0"/>                        type 0 leaves the pin empty
 *   </material>
 * Types are OctaneNodeType ordinals. Pins not named keep the defaults CreateNode gives them; a pin the
 * node does not have is skipped with its sub-tree. Anything but exactly one <material> root of a
 * Material type (or malformed XML) gives NULL.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include <time.h>

#define API __attribute__((visibility("default")))
typedef unsigned char u8;

/* OctaneNodeType ordinals (src/OctaneForMaya.cs) */
enum { NT_MESH = 1, NT_GEO_MATMAP = 2, NT_GROUP = 3, NT_PLACEMENT = 4, NT_SCATTER = 5, NT_FLOAT = 6, NT_FLOAT2 = 7,
       NT_FLOAT3 = 8, NT_INT = 9, NT_INT2 = 10, NT_BOOL = 11, NT_RES = 12, NT_THINLENS = 13, NT_DAYLIGHT = 14,
       NT_IMAGER = 15, NT_GLOSSY = 16, NT_DIFFUSE = 17, NT_SPECULAR = 18, NT_MIX = 19, NT_PORTAL = 20,
       NT_RESPONSE = 21, NT_TURBULENCE = 22, NT_PMC = 23, NT_DL = 24, NT_PT = 25, NT_INFO = 26, NT_TRANSFORM = 27,
       NT_TSCALE = 28, NT_TROT = 29, NT_SUNDIR = 30, NT_FLOATTEX = 31, NT_GAUSS = 32, NT_RGB = 33, NT_IMAGE = 34,
       NT_ALPHAIMAGE = 35, NT_FLOATIMAGE = 36, NT_ENVTEX = 37, NT_TMIX = 38, NT_TMUL = 39, NT_TCOSMIX = 40,
       NT_CLAMP = 41, NT_SINE = 42, NT_TRIANGLE = 43, NT_SAW = 44, NT_CHECKS = 45, NT_INVERT = 46, NT_MARBLE = 47,
       NT_FRACTAL = 48, NT_GRADIENT = 49, NT_FALLOFF = 50, NT_COLORCORRECT = 51, NT_BLACKBODY = 53,
       NT_EMTEX = 54, NT_RENDERTARGET = 56, NT_LISTINT = 57, NT_ABSORPTION = 58, NT_SCATTERING = 59,
       NT_SCHLICK = 60, NT_POSTPROC = 61, NT_PANORAMIC = 62, NT_DIRT = 63, NT_T2D = 66, NT_PROJ_CYL = 74,
       NT_PROJ_LINEAR = 75, NT_PROJ_PERSP = 76, NT_PROJ_SPH = 77, NT_PROJ_BOX = 79, NT_DISPLACEMENT = 80,
       NT_RANDOMCOLOR = 81, NT_PASSES = 86, NT_NOISE = 87, NT_COUNT = 89 };

/* PinType ordinals (src/OctaneForMaya.cs) */
enum { PT_BOOL = 1, PT_FLOAT = 2, PT_INT = 3, PT_TRANSFORM = 4, PT_TEXTURE = 5, PT_EMISSION = 6, PT_MATERIAL = 7,
       PT_CAMERA = 8, PT_ENVIRONMENT = 9, PT_IMAGER = 10, PT_KERNEL = 11, PT_GEOMETRY = 12, PT_MEDIUM = 13,
       PT_PHASE = 14, PT_ENUM = 16, PT_POSTPROC = 18, PT_PROJECTION = 21, PT_DISPLACEMENT = 22, PT_PASSES = 24 };

/* native layout of PinInfo in src/OctaneForMaya.cs */
typedef struct { int type, comps; float def[4]; float mn, mx; u8 loglin, uselog; char full[50]; } PinInfo;
typedef struct { float x, y, z, w; } Float4;
typedef struct { int x, y, z; } Int3;
typedef struct { float x, y, z; } V3;
typedef struct OctNode OctNode;
typedef struct { char *name; OctNode *child; PinInfo info; } Pin;
typedef struct { char *key, *val; } Attr;
typedef struct { void *p; int n; } Arr;
enum { A_VPP, A_V, A_PVI, A_N, A_PNI, A_UV, A_PUI, A_PMI, A_COUNT };

struct OctNode {
    int type;
    char *name;
    float f4[4];
    int i3[3];
    Attr *attrs; int nattrs;
    Pin *pins; int npins;
    int issun;           /* a "sundir" node with "latitude"/"longitude" pins */
    OctNode *sunowner;   /* latitude/longitude node: the sundir node it belongs to */
    Arr a[A_COUNT];      /* object mesh arrays */
    OctNode *prev, *next;
};

static OctNode *g_nodes;

/* ---------------------------------------------------------------- default pins per node type */
typedef struct { const char *name; signed char pt, nt, n; float v[4]; float mn, mx; u8 lg; } Spec;
#define F(nm, a, mn, mx)          { nm, PT_FLOAT, NT_FLOAT, 1, { a }, mn, mx, 0 }
#define FL(nm, a, mn, mx)         { nm, PT_FLOAT, NT_FLOAT, 1, { a }, mn, mx, 1 }
#define F2(nm, a, b, mn, mx)      { nm, PT_FLOAT, NT_FLOAT, 2, { a, b }, mn, mx, 0 }
#define F3(nm, a, b, c, mn, mx)   { nm, PT_FLOAT, NT_FLOAT, 3, { a, b, c }, mn, mx, 0 }
#define B(nm, a)                  { nm, PT_BOOL, NT_BOOL, 1, { a }, 0, 1, 0 }
#define I(nm, a, mn, mx)          { nm, PT_INT, NT_INT, 1, { a }, mn, mx, 0 }
#define IL(nm, a, mn, mx)         { nm, PT_INT, NT_INT, 1, { a }, mn, mx, 1 }
#define L(nm, a, mn, mx)          { nm, PT_ENUM, NT_LISTINT, 1, { a }, mn, mx, 0 }
#define T(nm, a, mn, mx)          { nm, PT_TEXTURE, NT_FLOATTEX, 1, { a }, mn, mx, 0 }
#define C(nm, r, g, b)            { nm, PT_TEXTURE, NT_RGB, 3, { r, g, b }, 0, 1, 0 }
#define N(nm, pt, nt)             { nm, pt, nt, 1, { 0 }, 0, 0, 0 }
#define XFORM N("transform", PT_TRANSFORM, NT_TRANSFORM), N("projection", PT_PROJECTION, 0)
#define END { 0 }
#define BIG 1e7f

static const Spec sp_rendertarget[] = {
    N("camera", PT_CAMERA, NT_THINLENS), N("environment", PT_ENVIRONMENT, NT_DAYLIGHT),
    N("imager", PT_IMAGER, NT_IMAGER), N("kernel", PT_KERNEL, NT_DL),
    { "resolution", PT_INT, NT_RES, 2, { 1024, 576 }, 4, 16384, 0 },
    N("postproc", PT_POSTPROC, NT_POSTPROC), N("renderPasses", PT_PASSES, NT_PASSES),
    N("mesh", PT_GEOMETRY, 0), END };
static const Spec sp_thinlens[] = {
    B("orthographic", 0), F("fov", 39.6f, 1, 180), F("aperture", 0, 0, 100), F("aperture_edge", 1, 1, 3),
    I("bokeh_sidecount", 6, 3, 100), F("bokeh_rotation", 0, -360, 360), F("bokeh_roundedness", 1, 0, 1),
    FL("focalDepth", 1.118f, 0.0001f, 1e6f), B("autofocus", 1), FL("nearClipDepth", 0, 0, 1e6f),
    F3("pos", 0, 0.5f, 1, -BIG, BIG), F3("target", 0, 0, 0, -BIG, BIG), F3("up", 0, 1, 0, -1, 1),
    F2("lensShift", 0, 0, -4, 4), L("stereoMode", 0, 0, 2), L("stereoOutput", 3, 1, 4),
    F("stereodist", 0.02f, 0, 2), END };
static const Spec sp_panoramic[] = {
    L("cameramode", 0, 0, 1), F("fovx", 360, 1, 360), F("fovy", 180, 1, 180), FL("nearClipDepth", 0, 0, 1e6f),
    F3("pos", 0, 0.5f, 1, -BIG, BIG), F3("target", 0, 0, 0, -BIG, BIG), F3("up", 0, 1, 0, -1, 1),
    L("stereoOutput", 3, 1, 4), F("stereodist", 0.065f, 0, 2), END };
static const Spec sp_daylight[] = {
    F3("sundir", 0.4f, 0.8f, 0.45f, -1, 1), F("turbidity", 2.4f, 2, 15), FL("power", 1, 0.001f, 1000),
    F("northoffset", 0, -1, 1), L("model", 0, 0, 1), C("sky_color", 0.05f, 0.3f, 1.0f),
    C("sunset_color", 0.6f, 0.12f, 0.02f), F("sunsize", 1, 0.1f, 30), END };
static const Spec sp_envtex[] = {
    C("texture", 1, 1, 1), FL("power", 1, 0.001f, 1000), B("importance_sampling", 1), END };
static const Spec sp_imager[] = {
    FL("exposure", 1, 0.001f, 4096), F("gamma", 1, 0.1f, 32), F("vignetting", 0.3f, 0, 1),
    C("white_balance", 1, 1, 1), L("response", 99, 0, 1000), F("saturation", 1, 0, 4),
    F("hotpixel_removal", 1, 0, 1), B("premultiplied_alpha", 0), B("dithering", 0),
    I("min_display_samples", 1, 1, 32), END };
static const Spec sp_postproc[] = {
    B("on_off", 0), F("cutoff", 0, 0, 1000), F("bloom_power", 1, 0, 1000), F("glare_power", 0.01f, 0, 100),
    I("glare_ray_amount", 3, 1, 8), F("glare_angle", 15, -90, 90), F("glare_blur", 0.001f, 0.001f, 0.2f), END };
static const Spec sp_passes[] = { B("geometricNormals", 0), B("zDepth", 0), B("materialId", 0), END };
static const Spec sp_pmc[] = {
    IL("maxsamples", 16000, 1, 256000), I("diffuse_depth", 8, 1, 65536), I("glossy_depth", 8, 1, 65536),
    FL("rayepsilon", 0.0001f, 0.000001f, 0.1f), F("filtersize", 1.2f, 1, 8), B("alphachannel", 0),
    B("alphashadows", 1), B("keep_environment", 0), F("caustic_blur", 0, 0, 1), F("exploration", 0.7f, 0.01f, 1),
    END };
static const Spec sp_dl[] = {
    IL("maxsamples", 1024, 1, 256000), L("GI_mode", 3, 0, 4), I("specular_depth", 5, 1, 1024),
    I("glossy_depth", 2, 1, 1024), I("diffuse_depth", 2, 1, 8), FL("aodist", 3, 0.01f, 1024),
    FL("rayepsilon", 0.0001f, 0.000001f, 0.1f), F("filtersize", 1.2f, 1, 8), B("alphachannel", 0),
    B("alphashadows", 1), B("keep_environment", 0), END };
static const Spec sp_pt[] = {
    IL("maxsamples", 16000, 1, 256000), I("diffuse_depth", 16, 1, 2048), I("glossy_depth", 16, 1, 2048),
    FL("rayepsilon", 0.0001f, 0.000001f, 0.1f), F("filtersize", 1.2f, 1, 8), B("alphachannel", 0),
    B("alphashadows", 1), B("keep_environment", 0), F("caustic_blur", 0, 0, 1), END };
static const Spec sp_info[] = {
    IL("maxsamples", 128, 1, 256000), L("type", 0, 0, 11), FL("aodist", 3, 0.01f, 1024),
    FL("rayepsilon", 0.0001f, 0.000001f, 0.1f), F("filtersize", 1.2f, 1, 8), B("alphachannel", 0), END };
static const Spec sp_glossy[] = {
    C("diffuse", 0.7f, 0.7f, 0.7f), T("specular", 1, 0, 1), T("roughness", 0.0639f, 0, 1), T("filmwidth", 0, 0, 1),
    F("filmindex", 1.45f, 1, 8), N("bump", PT_TEXTURE, 0), N("normal", PT_TEXTURE, 0), T("opacity", 1, 0, 1),
    B("smooth", 1), F("index", 1.3f, 1, 8), N("displacement", PT_DISPLACEMENT, 0), END };
static const Spec sp_diffuse[] = {
    C("diffuse", 0.7f, 0.7f, 0.7f), N("transmission", PT_TEXTURE, 0), N("bump", PT_TEXTURE, 0),
    N("normal", PT_TEXTURE, 0), T("opacity", 1, 0, 1), B("smooth", 1), N("emission", PT_EMISSION, 0),
    N("medium", PT_MEDIUM, 0), N("displacement", PT_DISPLACEMENT, 0), END };
static const Spec sp_specular[] = {
    T("reflection", 1, 0, 1), C("transmission", 1, 1, 1), T("filmwidth", 0, 0, 1), F("filmindex", 1.45f, 1, 8),
    F("index", 1.5f, 1, 8), T("roughness", 0, 0, 1), N("bump", PT_TEXTURE, 0), N("normal", PT_TEXTURE, 0),
    T("opacity", 1, 0, 1), B("smooth", 1), B("fake_shadows", 0), N("medium", PT_MEDIUM, 0),
    N("displacement", PT_DISPLACEMENT, 0), END };
static const Spec sp_mix[] = {
    T("amount", 0.5f, 0, 1), N("material1", PT_MATERIAL, NT_DIFFUSE), N("material2", PT_MATERIAL, NT_GLOSSY),
    N("displacement", PT_DISPLACEMENT, 0), END };
static const Spec sp_portal[] = { B("enabled", 1), END };
static const Spec sp_image[] = {
    T("power", 1, 0, 1), F("gamma", 2.2f, 0.1f, 8), B("invert", 0), L("borderMode", 0, 0, 4), XFORM, END };
static const Spec sp_gauss[] = {
    T("wavelength", 0.5f, 0, 1), T("width", 0.5f, 0, 1), T("power", 1, 0, 1), END };
static const Spec sp_twotex[] = { T("amount", 0.5f, 0, 1), T("texture1", 0, 0, 1), T("texture2", 1, 0, 1), END };
static const Spec sp_multiply[] = { T("texture1", 1, 0, 1), T("texture2", 1, 0, 1), END };
static const Spec sp_clamp[] = { T("input", 0.5f, 0, 1), T("min", 0, 0, 1), T("max", 1, 0, 1), END };
static const Spec sp_wave[] = { F("offset", 0, 0, 1), XFORM, END };
static const Spec sp_checks[] = { XFORM, END };
static const Spec sp_invert[] = { T("texture", 0, 0, 1), END };
static const Spec sp_fractal[] = {
    F("power", 1, 0, 1), F("offset", 0.05f, 0, 1), I("octaves", 8, 1, 16), F("omega", 0.5f, 0, 1), XFORM, END };
static const Spec sp_marble[] = {
    F("power", 1, 0, 1), F("offset", 0.05f, 0, 1), I("octaves", 8, 1, 16), F("omega", 0.5f, 0, 1),
    F("variance", 5, 0, 100), XFORM, END };
static const Spec sp_turbulence[] = {
    F("power", 1, 0, 1), F("offset", 0, 0, 1), I("octaves", 5, 1, 16), F("omega", 0.5f, 0, 1),
    B("turbulence", 1), B("invert", 0), F("gamma", 1, 0.1f, 10), XFORM, END };
static const Spec sp_gradient[] = { T("texture", 0.5f, 0, 1), C("start", 0, 0, 0), C("end", 1, 1, 1), END };
static const Spec sp_falloff[] = { F("normal", 0, 0, 1), F("grazing", 1, 0, 1), F("index", 6, 1, 20), END };
static const Spec sp_colorcorrect[] = {
    C("texture", 0.7f, 0.7f, 0.7f), F("brightness", 1, 0, 10), B("invert", 0), F("hue", 0, -1, 1),
    F("saturation", 1, 0, 2), F("gamma", 1, 0.1f, 10), F("contrast", 0, -1, 1), END };
static const Spec sp_dirt[] = {
    F("strength", 1, 0, 10), F("details", 1, 1, 1000), F("radius", 1, 0, 10000), F("tolerance", 0, 0, 1),
    B("invert", 0), END };
static const Spec sp_randomcolor[] = { I("randomSeed", 0, 0, 1000000), END };
static const Spec sp_noise[] = {
    L("noiseType", 0, 0, 3), I("octaves", 5, 1, 16), F("omega", 0.7f, 0, 1), B("invert", 0),
    F("gamma", 1, 0.1f, 10), F("contrast", 1, 0, 10), XFORM, END };
static const Spec sp_blackbody[] = {
    T("efficiency", 0.025f, 0, 1), FL("power", 100, 0.001f, 1e6f), B("surface_brightness", 0),
    F("temperature", 6500, 500, 12000), B("normalize", 1), N("distribution", PT_TEXTURE, 0),
    F("samplingRate", 1, 0, 1e4f), END };
static const Spec sp_emtex[] = {
    T("efficiency", 0.025f, 0, 1), FL("power", 100, 0.001f, 1e6f), B("surface_brightness", 0),
    N("distribution", PT_TEXTURE, 0), F("samplingRate", 1, 0, 1e4f), END };
static const Spec sp_absorption[] = {
    T("absorption", 0, 0, 1), FL("scale", 100, 0.0001f, 1e6f), B("invertAbsorption", 0), END };
static const Spec sp_scattering[] = {
    T("absorption", 0, 0, 1), T("scattering", 0, 0, 1), FL("scale", 100, 0.0001f, 1e6f),
    N("phase", PT_PHASE, NT_SCHLICK), N("emission", PT_EMISSION, 0), B("invertAbsorption", 0), END };
static const Spec sp_schlick[] = { F("phase", 0, -1, 1), END };
static const Spec sp_displacement[] = {
    N("texture", PT_TEXTURE, 0), F("amount", 0.001f, 0, 1000), L("levelOfDetail", 10, 8, 13), END };
static const Spec sp_transform[] = {
    L("rotationOrder", 2, 0, 5), F3("rotation", 0, 0, 0, -360, 360), F3("scale", 1, 1, 1, 0.0001f, 1000),
    F3("translation", 0, 0, 0, -BIG, BIG), END };
static const Spec sp_tscale[] = { F3("scale", 1, 1, 1, 0.0001f, 1000), END };
static const Spec sp_trot[] = { L("rotationOrder", 2, 0, 5), F3("rotation", 0, 0, 0, -360, 360), END };
static const Spec sp_t2d[] = {
    F2("rotation", 0, 0, -360, 360), F2("scale", 1, 1, 0.0001f, 1000), F2("translation", 0, 0, -BIG, BIG), END };
static const Spec sp_proj[] = { N("transform", PT_TRANSFORM, NT_TRANSFORM), END };
static const Spec sp_placement[] = {
    N("transform", PT_TRANSFORM, NT_TRANSFORM), N("geometry", PT_GEOMETRY, 0), END };
static const Spec sp_geoinput[] = { N("geometry", PT_GEOMETRY, 0), END };

static const Spec *g_specs[NT_COUNT] = {
    [NT_RENDERTARGET] = sp_rendertarget, [NT_THINLENS] = sp_thinlens, [NT_PANORAMIC] = sp_panoramic,
    [NT_DAYLIGHT] = sp_daylight, [NT_ENVTEX] = sp_envtex, [NT_IMAGER] = sp_imager, [NT_POSTPROC] = sp_postproc,
    [NT_PASSES] = sp_passes, [NT_PMC] = sp_pmc, [NT_DL] = sp_dl, [NT_PT] = sp_pt, [NT_INFO] = sp_info,
    [NT_GLOSSY] = sp_glossy, [NT_DIFFUSE] = sp_diffuse, [NT_SPECULAR] = sp_specular, [NT_MIX] = sp_mix,
    [NT_PORTAL] = sp_portal, [NT_IMAGE] = sp_image, [NT_ALPHAIMAGE] = sp_image, [NT_FLOATIMAGE] = sp_image,
    [NT_GAUSS] = sp_gauss, [NT_TMIX] = sp_twotex, [NT_TCOSMIX] = sp_twotex, [NT_TMUL] = sp_multiply,
    [NT_CLAMP] = sp_clamp, [NT_SINE] = sp_wave, [NT_TRIANGLE] = sp_wave, [NT_SAW] = sp_wave,
    [NT_CHECKS] = sp_checks, [NT_INVERT] = sp_invert, [NT_MARBLE] = sp_marble, [NT_FRACTAL] = sp_fractal,
    [NT_TURBULENCE] = sp_turbulence, [NT_GRADIENT] = sp_gradient, [NT_FALLOFF] = sp_falloff,
    [NT_COLORCORRECT] = sp_colorcorrect, [NT_DIRT] = sp_dirt, [NT_RANDOMCOLOR] = sp_randomcolor,
    [NT_NOISE] = sp_noise, [NT_BLACKBODY] = sp_blackbody, [NT_EMTEX] = sp_emtex, [NT_ABSORPTION] = sp_absorption,
    [NT_SCATTERING] = sp_scattering, [NT_SCHLICK] = sp_schlick, [NT_DISPLACEMENT] = sp_displacement,
    [NT_TRANSFORM] = sp_transform, [NT_TSCALE] = sp_tscale, [NT_TROT] = sp_trot, [NT_T2D] = sp_t2d,
    [NT_PROJ_CYL] = sp_proj, [NT_PROJ_LINEAR] = sp_proj, [NT_PROJ_PERSP] = sp_proj, [NT_PROJ_SPH] = sp_proj,
    [NT_PROJ_BOX] = sp_proj, [NT_PLACEMENT] = sp_placement, [NT_SCATTER] = sp_geoinput,
    [NT_GEO_MATMAP] = sp_geoinput,
};

/* display names where capitalising the pin name is not enough */
static const char *g_fullnames[][2] = {
    { "fov", "Field of view" }, { "pos", "Position" }, { "up", "Up-vector" }, { "focalDepth", "Focal depth" },
    { "nearClipDepth", "Near clip depth" }, { "lensShift", "Lens shift" }, { "stereoMode", "Stereo mode" },
    { "stereoOutput", "Stereo output" }, { "stereodist", "Eye distance" }, { "sundir", "Sun direction" },
    { "northoffset", "North offset" }, { "sky_color", "Sky color" }, { "sunset_color", "Sunset color" },
    { "sunsize", "Sun size" }, { "white_balance", "White balance" }, { "hotpixel_removal", "Hot pixel removal" },
    { "maxsamples", "Max. samples" }, { "GI_mode", "GI mode" }, { "rayepsilon", "Ray epsilon" },
    { "filtersize", "Filter size" }, { "aodist", "AO distance" }, { "alphachannel", "Alpha channel" },
    { "alphashadows", "Alpha shadows" }, { "filmwidth", "Film width" }, { "filmindex", "Film index" },
    { "fake_shadows", "Fake shadows" }, { "borderMode", "Border mode" }, { "rotationOrder", "Rotation order" },
    { "renderPasses", "Render passes" }, { "postproc", "Post processing" }, { "geometricNormals", "Geometric normals" },
    { "zDepth", "Z-depth" }, { "materialId", "Material ID" }, { "levelOfDetail", "Level of detail" },
    { "noiseType", "Noise type" }, { "randomSeed", "Random seed" }, { "samplingRate", "Sampling rate" },
    { "invertAbsorption", "Invert absorption" }, { "cameramode", "Camera mode" }, { "fovx", "Horizontal FOV" },
    { "fovy", "Vertical FOV" }, { 0, 0 } };

static void full_name(char *out, const char *pin)
{
    int i, o = 0;
    for (i = 0; g_fullnames[i][0]; i++)
        if (!strcmp(g_fullnames[i][0], pin)) { snprintf(out, 50, "%s", g_fullnames[i][1]); return; }
    for (i = 0; pin[i] && o < 48; i++) {
        char c = pin[i];
        if (c == '_') c = ' ';
        else if (i > 0 && c >= 'A' && c <= 'Z' && pin[i - 1] >= 'a' && pin[i - 1] <= 'z') { out[o++] = ' '; c += 32; }
        if (o == 0 && c >= 'a' && c <= 'z') c -= 32;
        out[o++] = c;
    }
    out[o] = 0;
}

/* ---------------------------------------------------------------- node graph */
static char *dupstr(const char *s) { size_t n = strlen(s ? s : "") + 1; char *d = malloc(n); memcpy(d, s ? s : "", n); return d; }

static int is_int_type(int t) { return t == NT_BOOL || t == NT_INT || t == NT_INT2 || t == NT_RES || t == NT_LISTINT; }

static Pin *find_pin(OctNode *n, const char *name)
{
    int i;
    if (!n || !name) return NULL;
    for (i = 0; i < n->npins; i++) if (!strcmp(n->pins[i].name, name)) return &n->pins[i];
    return NULL;
}

static OctNode *pin_node(OctNode *n, const char *name) { Pin *p = find_pin(n, name); return p ? p->child : NULL; }

static Pin *add_pin(OctNode *n, const char *name, int pt, int comps)
{
    Pin *p;
    n->pins = realloc(n->pins, sizeof(Pin) * (n->npins + 1));
    p = &n->pins[n->npins++];
    memset(p, 0, sizeof *p);
    p->name = dupstr(name);
    p->info.type = pt;
    p->info.comps = comps;
    return p;
}

static OctNode *node_alloc(int type)
{
    OctNode *n = calloc(1, sizeof *n);
    n->type = type;
    n->name = dupstr("");
    n->next = g_nodes;
    if (g_nodes) g_nodes->prev = n;
    g_nodes = n;
    return n;
}

static void node_free(OctNode *n)
{
    int i;
    for (i = 0; i < n->npins; i++) free(n->pins[i].name);
    for (i = 0; i < n->nattrs; i++) { free(n->attrs[i].key); free(n->attrs[i].val); }
    for (i = 0; i < A_COUNT; i++) free(n->a[i].p);
    free(n->pins); free(n->attrs); free(n->name); free(n);
}

/* sun direction <-> latitude (elevation) / longitude (azimuth), in degrees */
static void sun_to_latlong(OctNode *s)
{
    float x = s->f4[0], y = s->f4[1], z = s->f4[2], len = sqrtf(x * x + y * y + z * z);
    OctNode *lat = pin_node(s, "latitude"), *lon = pin_node(s, "longitude");
    if (len <= 0) return;
    if (lat) lat->f4[0] = (float)(asin(y / len) * 180.0 / M_PI);
    if (lon) lon->f4[0] = (float)(atan2(x, z) * 180.0 / M_PI);
}

static void latlong_to_sun(OctNode *s)
{
    OctNode *lat = pin_node(s, "latitude"), *lon = pin_node(s, "longitude");
    double la = (lat ? lat->f4[0] : 45) * M_PI / 180.0, lo = (lon ? lon->f4[0] : 0) * M_PI / 180.0;
    s->f4[0] = (float)(cos(la) * sin(lo));
    s->f4[1] = (float)sin(la);
    s->f4[2] = (float)(cos(la) * cos(lo));
}

static void connect(OctNode *parent, Pin *p, OctNode *child)
{
    p->child = child;
    if (child && parent->issun && (!strcmp(p->name, "latitude") || !strcmp(p->name, "longitude")))
        child->sunowner = parent;
}

static void set_f4(OctNode *n, const float *v)
{
    memcpy(n->f4, v, sizeof n->f4);
    if (n->issun) sun_to_latlong(n);
    if (n->sunowner) latlong_to_sun(n->sunowner);
}

static OctNode *node_new(int type, const char *pin);

static void add_spec_pin(OctNode *n, const Spec *s)
{
    Pin *p = add_pin(n, s->name, s->pt, s->n);
    int k;
    memcpy(p->info.def, s->v, sizeof p->info.def);
    p->info.mn = s->mn;
    p->info.mx = s->mx;
    p->info.loglin = p->info.uselog = s->lg;
    full_name(p->info.full, s->name);
    if (s->nt) {
        OctNode *c = node_new(s->nt, s->name);
        if (is_int_type(s->nt)) for (k = 0; k < 3; k++) c->i3[k] = (int)s->v[k];
        else set_f4(c, s->v);
        connect(n, p, c);
    }
}

static OctNode *node_new(int type, const char *pin)
{
    OctNode *n = node_alloc(type);
    const Spec *s = (type >= 0 && type < NT_COUNT) ? g_specs[type] : NULL;
    for (; s && s->name; s++) add_spec_pin(n, s);
    if ((type == NT_FLOAT || type == NT_SUNDIR) && pin && !strcmp(pin, "sundir")) {
        static const Spec lat = F("latitude", 0, -90, 90), lon = F("longitude", 0, -180, 180);
        n->issun = 1;
        add_spec_pin(n, &lat);
        add_spec_pin(n, &lon);
    }
    return n;
}

static OctNode *node_clone(OctNode *src)
{
    OctNode *n;
    int i;
    if (!src) return NULL;
    n = node_alloc(src->type);
    free(n->name);
    n->name = dupstr(src->name);
    memcpy(n->f4, src->f4, sizeof n->f4);
    memcpy(n->i3, src->i3, sizeof n->i3);
    n->issun = src->issun;
    for (i = 0; i < src->nattrs; i++) {
        n->attrs = realloc(n->attrs, sizeof(Attr) * (n->nattrs + 1));
        n->attrs[n->nattrs].key = dupstr(src->attrs[i].key);
        n->attrs[n->nattrs++].val = dupstr(src->attrs[i].val);
    }
    for (i = 0; i < A_COUNT; i++) {
        int sz = (i == A_V || i == A_N || i == A_UV) ? 12 : 4;
        if (src->a[i].n > 0) {
            n->a[i].p = malloc((size_t)src->a[i].n * sz);
            memcpy(n->a[i].p, src->a[i].p, (size_t)src->a[i].n * sz);
            n->a[i].n = src->a[i].n;
        }
    }
    for (i = 0; i < src->npins; i++) {
        Pin *p = add_pin(n, src->pins[i].name, 0, 0);
        p->info = src->pins[i].info;
        connect(n, p, node_clone(src->pins[i].child));
    }
    return n;
}

API OctNode *CreateNode(int nodeType) { return node_new(nodeType, NULL); }

API OctNode *CreateInternalNode(OctNode *parent, const char *pinName, int nodeType)
{
    OctNode *n = node_new(nodeType, pinName);
    Pin *p = find_pin(parent, pinName);
    if (p) connect(parent, p, n);
    return n;
}

API void CopyInternalNode(OctNode *dst, const char *pinName, OctNode *src)
{
    Pin *d = find_pin(dst, pinName), *s = find_pin(src, pinName);
    if (d && s) connect(dst, d, node_clone(s->child));
}

API void SetName(OctNode *n, const char *name) { if (n) { free(n->name); n->name = dupstr(name); } }
API int GetNodeType(OctNode *n) { return n ? n->type : 0; }
API int GetPinCount(OctNode *n) { return n ? n->npins : 0; }

API const char *GetPinName(OctNode *n, int ix)
{
    return (n && ix >= 0 && ix < n->npins) ? n->pins[ix].name : "";
}

API OctNode *GetPinNode(OctNode *n, int ix) { return (n && ix >= 0 && ix < n->npins) ? n->pins[ix].child : NULL; }
API OctNode *GetPinNodeByName(OctNode *n, const char *pin) { return pin_node(n, pin); }

API void SetPinNodeByPinName(OctNode *n, const char *pin, OctNode *child)
{
    Pin *p = find_pin(n, pin);
    if (p) connect(n, p, child);
}

API void SetPinNodeByPinNumber(OctNode *n, int ix, OctNode *child)
{
    char name[32];
    if (!n || ix < 0) return;
    if (n->type == NT_GROUP)
        while (n->npins <= ix) {
            Pin *p;
            snprintf(name, sizeof name, "input%d", n->npins + 1);
            p = add_pin(n, name, PT_GEOMETRY, 1);
            full_name(p->info.full, name);
        }
    if (ix < n->npins) connect(n, &n->pins[ix], child);
}

API u8 NodeHasPin(OctNode *n, const char *pin) { return find_pin(n, pin) != NULL; }

API void GetPinInfo(OctNode *n, const char *pin, PinInfo *info)
{
    Pin *p = find_pin(n, pin);
    if (!info) return;
    if (p) *info = p->info;
    else memset(info, 0, sizeof *info);
}

API void SetFloat4Param(OctNode *n, int ix, Float4 v) { if (n && ix == 0) set_f4(n, &v.x); }
API void GetFloat4Param(OctNode *n, int ix, Float4 *v) { if (n && v && ix == 0) memcpy(v, n->f4, sizeof *v); }
API void SetInt3Param(OctNode *n, int ix, Int3 v) { if (n && ix == 0) memcpy(n->i3, &v, sizeof n->i3); }
API void GetInt3Param(OctNode *n, int ix, Int3 *v) { if (n && v && ix == 0) memcpy(v, n->i3, sizeof *v); }

API void SetStringAttribute(OctNode *n, const char *key, const char *val)
{
    int i;
    if (!n || !key) return;
    for (i = 0; i < n->nattrs; i++)
        if (!strcmp(n->attrs[i].key, key)) { free(n->attrs[i].val); n->attrs[i].val = dupstr(val); return; }
    n->attrs = realloc(n->attrs, sizeof(Attr) * (n->nattrs + 1));
    n->attrs[n->nattrs].key = dupstr(key);
    n->attrs[n->nattrs++].val = dupstr(val);
}

API const char *GetStringAttribute(OctNode *n, const char *key)
{
    int i;
    for (i = 0; n && key && i < n->nattrs; i++) if (!strcmp(n->attrs[i].key, key)) return n->attrs[i].val;
    return "";
}

/* ---------------------------------------------------------------- object meshes */
API OctNode *CreateObjectMesh(void) { return node_new(NT_MESH, NULL); }

static void set_arr(OctNode *m, int which, const void *first, int count, int elem)
{
    if (!m) return;
    free(m->a[which].p);
    m->a[which].p = NULL;
    m->a[which].n = 0;
    if (!first || count <= 0) return;
    m->a[which].p = malloc((size_t)count * elem);
    memcpy(m->a[which].p, first, (size_t)count * elem);
    m->a[which].n = count;
}

API void SetVerticesPerPoly(OctNode *m, const int *f, int n) { set_arr(m, A_VPP, f, n, 4); }
API void SetVertices(OctNode *m, const V3 *f, int n) { set_arr(m, A_V, f, n, 12); }
API void SetPolyVertexIndices(OctNode *m, const int *f, int n) { set_arr(m, A_PVI, f, n, 4); }
API void SetNormals(OctNode *m, const V3 *f, int n) { set_arr(m, A_N, f, n, 12); }
API void SetPolyNormalIndices(OctNode *m, const int *f, int n) { set_arr(m, A_PNI, f, n, 4); }
API void SetUvws(OctNode *m, const V3 *f, int n) { set_arr(m, A_UV, f, n, 12); }
API void SetPolyUvwIndices(OctNode *m, const int *f, int n) { set_arr(m, A_PUI, f, n, 4); }
API void SetPolyMaterialIndices(OctNode *m, const int *f, int n) { set_arr(m, A_PMI, f, n, 4); }

API void SetMaterialNames(OctNode *m, const char *const *names, int count)
{
    int i;
    if (!m) return;
    for (i = 0; i < m->npins; i++) free(m->pins[i].name);
    free(m->pins);
    m->pins = NULL;
    m->npins = 0;
    for (i = 0; names && i < count; i++) {
        Pin *p = add_pin(m, names[i] ? names[i] : "", PT_MATERIAL, 1);
        snprintf(p->info.full, sizeof p->info.full, "%s", p->name);
    }
}

API void EvaluateMesh(OctNode *m) { (void)m; }

/* ---------------------------------------------------------------- renderer: a flat rasteriser */
static struct {
    OctNode *rt;
    int running, paused, have, pass, w, h;
    unsigned *img, *disp;   /* beauty, displayed pass (0xAARRGGBB) */
    float *zbuf, *nrm;      /* view depth (INFINITY = background), world normal per pixel */
    int *mid;               /* material slot per pixel, -1 = background */
    OctNode **mats; int nmats;
    int region, rx, ry, rw, rh;
    unsigned spp, maxspp, change;
    double elapsed, last;
    /* camera of the snapshot */
    V3 pos, right, upv, fwd; float focal, cx, cy; int ortho;
} R;

static V3 v3(float x, float y, float z) { V3 v = { x, y, z }; return v; }
static V3 vsub(V3 a, V3 b) { return v3(a.x - b.x, a.y - b.y, a.z - b.z); }
static V3 vscale(V3 a, float s) { return v3(a.x * s, a.y * s, a.z * s); }
static float vdot(V3 a, V3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
static V3 vcross(V3 a, V3 b) { return v3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
static V3 vnorm(V3 a) { float l = sqrtf(vdot(a, a)); return l > 0 ? vscale(a, 1.0f / l) : a; }
static V3 node_v3(OctNode *n, V3 def) { return n ? v3(n->f4[0], n->f4[1], n->f4[2]) : def; }
static float node_f(OctNode *n, float def) { return n ? n->f4[0] : def; }

static double now_sec(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec * 1e-9;
}

static float to_srgb(float c)
{
    if (!(c > 0)) return 0;
    if (c >= 1) return 1;
    return c <= 0.0031308f ? c * 12.92f : 1.055f * powf(c, 1.0f / 2.4f) - 0.055f;
}

static unsigned argb(V3 c, int srgb)
{
    if (srgb) { c.x = to_srgb(c.x); c.y = to_srgb(c.y); c.z = to_srgb(c.z); }
    c.x = c.x < 0 ? 0 : c.x > 1 ? 1 : c.x;
    c.y = c.y < 0 ? 0 : c.y > 1 ? 1 : c.y;
    c.z = c.z < 0 ? 0 : c.z > 1 ? 1 : c.z;
    return 0xFF000000u | ((unsigned)(c.x * 255 + 0.5f) << 16) | ((unsigned)(c.y * 255 + 0.5f) << 8) | (unsigned)(c.z * 255 + 0.5f);
}

static V3 tex_color(OctNode *t)
{
    if (!t) return v3(0.5f, 0.5f, 0.5f);
    if (t->type == NT_RGB) return v3(t->f4[0], t->f4[1], t->f4[2]);
    if (t->type == NT_FLOATTEX || t->type == NT_FLOAT) return v3(t->f4[0], t->f4[0], t->f4[0]);
    return v3(0.5f, 0.5f, 0.5f);
}

static V3 mat_color(OctNode *m, int depth)
{
    if (!m || depth > 8) return v3(0.5f, 0.5f, 0.5f);
    if (m->type == NT_GLOSSY || m->type == NT_DIFFUSE || m->type == NT_SPECULAR) {
        Pin *p = find_pin(m, "diffuse");
        return (p && p->child) ? tex_color(p->child) : v3(0.5f, 0.5f, 0.5f);
    }
    if (m->type == NT_MIX) {
        float a = node_f(pin_node(m, "amount"), 0.5f);
        V3 c1 = mat_color(pin_node(m, "material1"), depth + 1), c2 = mat_color(pin_node(m, "material2"), depth + 1);
        a = a < 0 ? 0 : a > 1 ? 1 : a;
        return v3(c1.x + (c2.x - c1.x) * a, c1.y + (c2.y - c1.y) * a, c1.z + (c2.z - c1.z) * a);
    }
    return v3(0.5f, 0.5f, 0.5f);
}

static void free_image(void)
{
    free(R.img); free(R.disp); free(R.zbuf); free(R.nrm); free(R.mid); free(R.mats);
    R.img = R.disp = NULL; R.zbuf = R.nrm = NULL; R.mid = NULL; R.mats = NULL;
    R.nmats = 0; R.have = 0;
}

static int mat_slot(OctNode *m)
{
    int i;
    for (i = 0; i < R.nmats; i++) if (R.mats[i] == m) return i;
    R.mats = realloc(R.mats, sizeof(OctNode *) * (R.nmats + 1));
    R.mats[R.nmats] = m;
    return R.nmats++;
}

static V3 to_view(V3 p) { V3 d = vsub(p, R.pos); return v3(vdot(d, R.right), vdot(d, R.upv), vdot(d, R.fwd)); }

static float pixel_dist(int x, int y)
{
    float z = R.zbuf[y * R.w + x], dx, dy;
    if (R.ortho) return z;
    dx = (x + 0.5f - R.cx) / R.focal;
    dy = (y + 0.5f - R.cy) / R.focal;
    return z * sqrtf(1 + dx * dx + dy * dy);
}

/* one view-space triangle (z > near for perspective) */
static void raster_tri(V3 a, V3 b, V3 c, unsigned col, V3 n, int slot)
{
    V3 v[3] = { a, b, c };
    float sx[3], sy[3], dz[3], area, minx, maxx, miny, maxy;
    int i, x, y, x0, x1, y0, y1;
    for (i = 0; i < 3; i++) {
        if (R.ortho) { sx[i] = R.cx + v[i].x * R.focal; sy[i] = R.cy - v[i].y * R.focal; dz[i] = v[i].z; }
        else { sx[i] = R.cx + v[i].x * R.focal / v[i].z; sy[i] = R.cy - v[i].y * R.focal / v[i].z; dz[i] = 1.0f / v[i].z; }
    }
    area = (sx[1] - sx[0]) * (sy[2] - sy[0]) - (sx[2] - sx[0]) * (sy[1] - sy[0]);
    if (!isfinite(area) || fabsf(area) < 1e-12f) return;
    minx = fminf(sx[0], fminf(sx[1], sx[2])); maxx = fmaxf(sx[0], fmaxf(sx[1], sx[2]));
    miny = fminf(sy[0], fminf(sy[1], sy[2])); maxy = fmaxf(sy[0], fmaxf(sy[1], sy[2]));
    minx = fmaxf(minx, R.region ? R.rx : 0); maxx = fminf(maxx + 1, R.region ? R.rx + R.rw : R.w);
    miny = fmaxf(miny, R.region ? R.ry : 0); maxy = fminf(maxy + 1, R.region ? R.ry + R.rh : R.h);
    minx = fmaxf(minx, 0); maxx = fminf(maxx, R.w);
    miny = fmaxf(miny, 0); maxy = fminf(maxy, R.h);
    if (!(minx < maxx && miny < maxy)) return;
    x0 = (int)floorf(minx); x1 = (int)maxx;
    y0 = (int)floorf(miny); y1 = (int)maxy;
    for (y = y0; y < y1; y++)
        for (x = x0; x < x1; x++) {
            float px = x + 0.5f, py = y + 0.5f, l0, l1, l2, z;
            int k = y * R.w + x;
            l0 = ((sx[1] - px) * (sy[2] - py) - (sx[2] - px) * (sy[1] - py)) / area;
            l1 = ((sx[2] - px) * (sy[0] - py) - (sx[0] - px) * (sy[2] - py)) / area;
            l2 = 1 - l0 - l1;
            if (l0 < 0 || l1 < 0 || l2 < 0) continue;
            z = l0 * dz[0] + l1 * dz[1] + l2 * dz[2];
            if (!R.ortho) z = 1.0f / z;
            if (z >= R.zbuf[k]) continue;
            R.zbuf[k] = z;
            R.img[k] = col;
            R.nrm[k * 3] = n.x; R.nrm[k * 3 + 1] = n.y; R.nrm[k * 3 + 2] = n.z;
            R.mid[k] = slot;
        }
}

/* clip a view-space triangle against the near plane, then fan it into raster_tri */
static void clip_tri(V3 a, V3 b, V3 c, float nearz, unsigned col, V3 n, int slot)
{
    V3 in[3] = { a, b, c }, out[4];
    int i, k = 0;
    if (R.ortho) { raster_tri(a, b, c, col, n, slot); return; }
    for (i = 0; i < 3; i++) {
        V3 p = in[i], q = in[(i + 1) % 3];
        int pin = p.z >= nearz, qin = q.z >= nearz;
        if (pin) out[k++] = p;
        if (pin != qin) {
            float t = (nearz - p.z) / (q.z - p.z);
            out[k++] = v3(p.x + (q.x - p.x) * t, p.y + (q.y - p.y) * t, nearz);
        }
    }
    for (i = 1; i + 1 < k; i++) raster_tri(out[0], out[i], out[i + 1], col, n, slot);
}

static void raster_mesh(OctNode *m, V3 sun, float exposure, float nearz)
{
    const int *vpp = m->a[A_VPP].p, *pvi = m->a[A_PVI].p, *pmi = m->a[A_PMI].p;
    const V3 *vert = m->a[A_V].p;
    int npoly = m->a[A_VPP].n, npvi = m->a[A_PVI].n, nv = m->a[A_V].n, npmi = m->a[A_PMI].n;
    int p, j, off = 0, *slots = malloc(sizeof(int) * (m->npins + 1));
    V3 *cols = malloc(sizeof(V3) * (m->npins + 1));
    for (j = 0; j < m->npins; j++) { cols[j] = mat_color(m->pins[j].child, 0); slots[j] = mat_slot(m->pins[j].child); }
    for (p = 0; p < npoly; p++) {
        int k = vpp[p], mi = p < npmi ? pmi[p] : 0, ok = k >= 3 && off + k <= npvi;
        V3 nrm = v3(0, 0, 0), col = v3(0.5f, 0.5f, 0.5f), view0;
        float lam, shade;
        int slot = -1;
        for (j = 0; ok && j < k; j++) ok = pvi[off + j] >= 0 && pvi[off + j] < nv;
        if (!ok) { off += k > 0 ? k : 0; continue; }
        for (j = 0; j < k; j++) {   /* Newell normal */
            V3 a = vert[pvi[off + j]], b = vert[pvi[off + (j + 1) % k]];
            nrm.x += (a.y - b.y) * (a.z + b.z);
            nrm.y += (a.z - b.z) * (a.x + b.x);
            nrm.z += (a.x - b.x) * (a.y + b.y);
        }
        nrm = vnorm(nrm);
        if (vdot(nrm, nrm) == 0) { off += k; continue; }
        if (R.ortho ? vdot(nrm, R.fwd) > 0 : vdot(nrm, vsub(vert[pvi[off]], R.pos)) > 0) nrm = vscale(nrm, -1);
        if (mi >= 0 && mi < m->npins) { col = cols[mi]; slot = slots[mi]; }
        lam = vdot(nrm, sun);
        shade = (0.3f + 0.7f * (lam > 0 ? lam : 0)) * exposure;
        view0 = to_view(vert[pvi[off]]);
        for (j = 1; j + 1 < k; j++)
            clip_tri(view0, to_view(vert[pvi[off + j]]), to_view(vert[pvi[off + j + 1]]), nearz,
                     argb(vscale(col, shade), 1), nrm, slot);
        off += k;
    }
    free(slots);
    free(cols);
}

static int collect_meshes(OctNode *n, OctNode **list, int count, int depth)
{
    int i;
    if (!n || depth > 8 || count >= 256) return count;
    if (n->type == NT_MESH) { list[count++] = n; return count; }
    if (n->type == NT_GROUP || n->type == NT_PLACEMENT || n->type == NT_SCATTER)
        for (i = 0; i < n->npins; i++) count = collect_meshes(n->pins[i].child, list, count, depth + 1);
    return count;
}

static void compose(void)
{
    int i, n = R.w * R.h;
    float dmin = INFINITY, dmax = -INFINITY;
    if (!R.have) return;
    R.change++;
    if (R.pass < 1 || R.pass > 3) { memcpy(R.disp, R.img, sizeof(unsigned) * n); return; }
    if (R.pass == 2)
        for (i = 0; i < n; i++)
            if (isfinite(R.zbuf[i])) {
                float d = pixel_dist(i % R.w, i / R.w);
                dmin = fminf(dmin, d); dmax = fmaxf(dmax, d);
            }
    for (i = 0; i < n; i++) {
        if (!isfinite(R.zbuf[i])) { R.disp[i] = 0xFF000000u; continue; }
        if (R.pass == 1)
            R.disp[i] = argb(v3(R.nrm[i * 3] * 0.5f + 0.5f, R.nrm[i * 3 + 1] * 0.5f + 0.5f, R.nrm[i * 3 + 2] * 0.5f + 0.5f), 0);
        else if (R.pass == 2) {
            float g = 1 - 0.9f * (pixel_dist(i % R.w, i / R.w) - dmin) / (dmax - dmin > 0 ? dmax - dmin : 1);
            R.disp[i] = argb(v3(g, g, g), 0);
        } else {
            unsigned h = (unsigned)(R.mid[i] + 1) * 2654435761u;
            R.disp[i] = 0xFF000000u | (h >> 8 & 0xFFFFFFu) | 0x404040u;
        }
    }
}

static void rasterise(void)
{
    OctNode *rt = R.rt, *res, *cam, *env, *meshes[256];
    V3 target, up, sky = v3(0.05f, 0.3f, 1.0f), sun = v3(0, 1, 0);
    float fov, exposure, nearz, halfw = 0;
    int i, nmesh, n;
    unsigned bg;
    free_image();
    if (!rt) return;
    res = pin_node(rt, "resolution");
    R.w = res ? res->i3[0] : 1024;
    R.h = res ? res->i3[1] : 576;
    if (R.w < 1 || R.w > 16384) R.w = 1024;
    if (R.h < 1 || R.h > 16384) R.h = 576;
    n = R.w * R.h;
    R.img = malloc(sizeof(unsigned) * n);
    R.disp = malloc(sizeof(unsigned) * n);
    R.zbuf = malloc(sizeof(float) * n);
    R.nrm = calloc((size_t)n * 3, sizeof(float));
    R.mid = malloc(sizeof(int) * n);

    cam = pin_node(rt, "camera");
    R.pos = node_v3(pin_node(cam, "pos"), v3(0, 0.5f, 1));
    target = node_v3(pin_node(cam, "target"), v3(0, 0, 0));
    up = node_v3(pin_node(cam, "up"), v3(0, 1, 0));
    fov = node_f(pin_node(cam, "fov"), 90);
    if (fov < 1 || fov > 179) fov = fov < 1 ? 1 : 179;
    R.ortho = pin_node(cam, "orthographic") ? pin_node(cam, "orthographic")->i3[0] != 0 : 0;
    nearz = node_f(pin_node(cam, "nearClipDepth"), 0);
    if (nearz < 1e-4f) nearz = 1e-4f;
    R.fwd = vnorm(vsub(target, R.pos));
    if (vdot(R.fwd, R.fwd) == 0) R.fwd = v3(0, 0, -1);
    R.right = vcross(R.fwd, vnorm(up));
    if (vdot(R.right, R.right) > 1e-8f) R.right = vnorm(R.right);
    else   /* up parallel to the view (plan view): -z (AutoCAD's +y) is up */
        R.right = vnorm(vcross(R.fwd, fabsf(R.fwd.y) < 0.9f ? v3(0, 1, 0) : v3(0, 0, -1)));
    R.upv = vcross(R.right, R.fwd);
    R.cx = R.w * 0.5f;
    R.cy = R.h * 0.5f;

    env = pin_node(rt, "environment");
    if (env && env->type == NT_DAYLIGHT) {
        sky = tex_color(pin_node(env, "sky_color"));
        sun = vnorm(node_v3(pin_node(env, "sundir"), v3(0, 1, 0)));
        if (vdot(sun, sun) == 0) sun = v3(0, 1, 0);
    } else if (env && env->type == NT_ENVTEX) sky = tex_color(pin_node(env, "texture"));
    exposure = node_f(pin_node(pin_node(rt, "imager"), "exposure"), 1);
    R.maxspp = pin_node(pin_node(rt, "kernel"), "maxsamples") ? (unsigned)pin_node(pin_node(rt, "kernel"), "maxsamples")->i3[0] : 128;
    if ((int)R.maxspp < 1) R.maxspp = 1;

    bg = argb(vscale(sky, exposure), 1);
    for (i = 0; i < n; i++) {
        int x = i % R.w, y = i / R.w;
        int inside = !R.region || (x >= R.rx && x < R.rx + R.rw && y >= R.ry && y < R.ry + R.rh);
        R.img[i] = inside ? bg : 0xFF000000u;
        R.zbuf[i] = INFINITY;
        R.mid[i] = -1;
    }
    nmesh = collect_meshes(pin_node(rt, "mesh"), meshes, 0, 0);
    if (R.ortho) {   /* the plug-in sets no orthographic width: fit the whole mesh around the view axis */
        for (i = 0; i < nmesh; i++) {
            const V3 *v = meshes[i]->a[A_V].p;
            int j;
            for (j = 0; j < meshes[i]->a[A_V].n; j++) {
                V3 q = to_view(v[j]);
                halfw = fmaxf(halfw, fmaxf(fabsf(q.x), fabsf(q.y) * R.w / R.h));
            }
        }
        if (halfw <= 0) halfw = sqrtf(vdot(vsub(target, R.pos), vsub(target, R.pos))) * tanf(fov * (float)M_PI / 360);
        R.focal = halfw > 0 ? R.cx / (halfw * 1.05f) : 1;
    } else R.focal = R.cx / tanf(fov * (float)M_PI / 360);
    for (i = 0; i < nmesh; i++) raster_mesh(meshes[i], sun, exposure, nearz);
    R.have = 1;
    compose();
}

API void SetRenderTargetNode(OctNode *rt) { R.rt = rt; }

static void restart(void)
{
    R.running = 1;
    R.spp = 0;
    R.elapsed = 0;
    R.last = now_sec();
    rasterise();
}

API void StartRendering(void) { R.paused = 0; restart(); }
API void RestartRendering(void) { restart(); }
API void PauseRendering(void) { R.paused = 1; }
API void ContinueRendering(void) { R.paused = 0; R.last = now_sec(); }
API void StopRendering(void) { R.running = 0; free_image(); }

typedef struct { unsigned sizeX, sizeY, samplesPerPixel, maxSamplesPerPixel; float samplesPerSecond, renderTime; unsigned changeLevel; } Stats;

API void GetRenderStatistics(Stats *s)
{
    double t = now_sec();
    if (!s) return;
    memset(s, 0, sizeof *s);
    if (R.running && R.have && !R.paused && R.spp < R.maxspp) {
        unsigned step = R.maxspp / 8 ? R.maxspp / 8 : 1;
        R.elapsed += t - R.last;
        R.spp = R.spp + step > R.maxspp ? R.maxspp : R.spp + step;
        R.change++;
    }
    R.last = t;
    s->changeLevel = R.change;
    if (!R.have) return;
    s->sizeX = R.w;
    s->sizeY = R.h;
    s->samplesPerPixel = R.spp;
    s->maxSamplesPerPixel = R.maxspp;
    s->renderTime = (float)R.elapsed;
    s->samplesPerSecond = R.elapsed > 0 ? (float)(R.spp / R.elapsed) : 0;
}

API u8 GetRenderImage(int *out, int width, int height)
{
    if (!R.have || !out || width != R.w || height != R.h) return 0;
    memcpy(out, R.disp, sizeof(int) * width * height);
    return 1;
}

API void SetRenderRegion(u8 active, int x, int y, int width, int height)
{
    R.region = active && width > 0 && height > 0;
    R.rx = x; R.ry = y; R.rw = width; R.rh = height;
}

API void SetRenderPass(int pass) { R.pass = pass; compose(); }

static int pick_ix(int x, int y) { return (R.have && x >= 0 && y >= 0 && x < R.w && y < R.h) ? y * R.w + x : -1; }

API float PickFocus(int x, int y)
{
    int k = pick_ix(x, y);
    return (k < 0 || !isfinite(R.zbuf[k])) ? 0 : pixel_dist(x, y);
}

API OctNode *PickMaterial(int x, int y)
{
    int k = pick_ix(x, y);
    return (k < 0 || R.mid[k] < 0) ? NULL : R.mats[R.mid[k]];
}

API void PickWhiteBalance(int x, int y, Float4 *c)
{
    int k = pick_ix(x, y);
    if (k < 0 || !c) return;
    c->x = (R.img[k] >> 16 & 255) / 255.0f;
    c->y = (R.img[k] >> 8 & 255) / 255.0f;
    c->z = (R.img[k] & 255) / 255.0f;
    c->w = 0;
}

/* ---------------------------------------------------------------- start-up, project, devices */
static int g_devact[2] = { 1, 1 }, g_devprio[2] = { 0, 0 };

static void device_path(char *buf, size_t n)
{
    const char *p = getenv("OCTANE_STANDIN_DEVICES"), *home = getenv("HOME");
    if (p && *p) snprintf(buf, n, "%s", p);
    else snprintf(buf, n, "%s/.octane-standin-devices", home ? home : ".");
}

API u8 SharedStart(const char *pluginId)
{
    char path[1024];
    FILE *f;
    int i, a, p;
    (void)pluginId;
    device_path(path, sizeof path);
    if ((f = fopen(path, "r"))) {
        for (i = 0; i < 2 && fscanf(f, "%d %d", &a, &p) == 2; i++) { g_devact[i] = a != 0; g_devprio[i] = p != 0; }
        fclose(f);
    }
    return 1;
}

API void RegisterLogCallback(void) {}
API void ClearLastLogError(void) {}
API int GetOctaneVersion(void) { return 2210000; }

API void ResetProject(void)
{
    R.rt = NULL;
    StopRendering();
    while (g_nodes) { OctNode *n = g_nodes; g_nodes = n->next; node_free(n); }
}

API int GetDeviceCount(void) { return 2; }
API const char *GetDeviceName(int dev) { return dev == 0 ? "Stand-in device 0" : dev == 1 ? "Stand-in device 1" : ""; }
API void SetDeviceRenderActivity(int dev, u8 on) { if (dev >= 0 && dev < 2) g_devact[dev] = on != 0; }
API void SetDeviceUsesRenderPriority(int dev, u8 on) { if (dev >= 0 && dev < 2) g_devprio[dev] = on != 0; }
API u8 GetDeviceRenderActivity(int dev) { return dev >= 0 && dev < 2 && g_devact[dev]; }
API u8 GetDeviceUsesRenderPriority(int dev) { return dev >= 0 && dev < 2 && g_devprio[dev]; }

API void SaveDeviceRenderConfig(void)
{
    char path[1024];
    FILE *f;
    int i;
    device_path(path, sizeof path);
    if (!(f = fopen(path, "w"))) return;
    for (i = 0; i < 2; i++) fprintf(f, "%d %d\n", g_devact[i], g_devprio[i]);
    fclose(f);
}

/* ---------------------------------------------------------------- LoadMaterialFromOCS: tiny XML reader */
typedef struct El { char *tag; int nattr; char **attr; struct El **kids; int nkids; } El;
static const char *X;   /* parse cursor */

static void el_free(El *e)
{
    int i;
    if (!e) return;
    for (i = 0; i < e->nattr * 2; i++) free(e->attr[i]);
    for (i = 0; i < e->nkids; i++) el_free(e->kids[i]);
    free(e->attr); free(e->kids); free(e->tag); free(e);
}

static void skip_ws(void) { while (*X == ' ' || *X == '\t' || *X == '\r' || *X == '\n') X++; }

/* skips <?...?>, <!--...-->, <!...> and text; returns 0 at a tag start or at the end */
static int skip_misc(void)
{
    for (;;) {
        while (*X && *X != '<') X++;
        if (!*X) return 0;
        if (!strncmp(X, "<!--", 4)) { const char *e = strstr(X, "-->"); if (!e) return -1; X = e + 3; }
        else if (X[1] == '?') { const char *e = strstr(X, "?>"); if (!e) return -1; X = e + 2; }
        else if (X[1] == '!') { const char *e = strchr(X, '>'); if (!e) return -1; X = e + 1; }
        else return 0;
    }
}

static char *read_name(void)
{
    const char *s = X;
    char *r;
    while (*X && !strchr(" \t\r\n/>=\"'<", *X)) X++;
    if (X == s) return NULL;
    r = malloc(X - s + 1);
    memcpy(r, s, X - s);
    r[X - s] = 0;
    return r;
}

static char *read_value(void)
{
    char q = *X, *r;
    int o = 0;
    const char *s;
    if (q != '"' && q != '\'') return NULL;
    s = ++X;
    while (*X && *X != q) X++;
    if (!*X) return NULL;
    r = malloc(X - s + 1);
    while (s < X) {
        static const char *ent[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
        int e, hit = 0;
        for (e = 0; e < 5 && !hit; e++)
            if (!strncmp(s, ent[e][0], strlen(ent[e][0]))) { r[o++] = ent[e][1][0]; s += strlen(ent[e][0]); hit = 1; }
        if (!hit) r[o++] = *s++;
    }
    r[o] = 0;
    X++;
    return r;
}

static El *parse_el(int depth)
{
    El *e;
    if (*X != '<' || depth > 64) return NULL;
    X++;
    e = calloc(1, sizeof *e);
    if (!(e->tag = read_name())) goto fail;
    for (;;) {
        char *k, *v;
        skip_ws();
        if (*X == '/' && X[1] == '>') { X += 2; return e; }
        if (*X == '>') { X++; break; }
        if (!(k = read_name())) goto fail;
        skip_ws();
        if (*X != '=') { free(k); goto fail; }
        X++;
        skip_ws();
        if (!(v = read_value())) { free(k); goto fail; }
        e->attr = realloc(e->attr, sizeof(char *) * 2 * (e->nattr + 1));
        e->attr[e->nattr * 2] = k;
        e->attr[e->nattr * 2 + 1] = v;
        e->nattr++;
    }
    for (;;) {
        El *k;
        if (skip_misc() || !*X) goto fail;
        if (X[1] == '/') {
            size_t n = strlen(e->tag);
            X += 2;
            if (strncmp(X, e->tag, n)) goto fail;
            X += n;
            skip_ws();
            if (*X != '>') goto fail;
            X++;
            return e;
        }
        if (!(k = parse_el(depth + 1))) goto fail;
        e->kids = realloc(e->kids, sizeof(El *) * (e->nkids + 1));
        e->kids[e->nkids++] = k;
    }
fail:
    el_free(e);
    return NULL;
}

static const char *el_attr(El *e, const char *k)
{
    int i;
    for (i = 0; i < e->nattr; i++) if (!strcmp(e->attr[i * 2], k)) return e->attr[i * 2 + 1];
    return NULL;
}

/* locale-independent number reader */
static double read_num(const char **s)
{
    const char *p = *s;
    double v = 0, f = 0.1, sign = 1;
    int ex = 0, es = 1;
    while (*p == ' ' || *p == ',' || *p == '\t') p++;
    if (*p == '-' || *p == '+') sign = *p++ == '-' ? -1 : 1;
    while (*p >= '0' && *p <= '9') v = v * 10 + (*p++ - '0');
    if (*p == '.') for (p++; *p >= '0' && *p <= '9'; f *= 0.1) v += (*p++ - '0') * f;
    if (*p == 'e' || *p == 'E') {
        p++;
        if (*p == '-' || *p == '+') es = *p++ == '-' ? -1 : 1;
        while (*p >= '0' && *p <= '9') ex = ex * 10 + (*p++ - '0');
    }
    *s = p;
    return sign * v * pow(10, es * ex);
}

static void apply_attrs(OctNode *n, El *e)
{
    const char *s;
    int i;
    if ((s = el_attr(e, "value"))) {
        float v[4] = { 0, 0, 0, 0 };
        for (i = 0; i < 4 && *s; i++) v[i] = (float)read_num(&s);
        set_f4(n, v);
    }
    if ((s = el_attr(e, "ivalue")))
        for (i = 0; i < 3; i++) n->i3[i] = *s ? (int)read_num(&s) : 0;
    if ((s = el_attr(e, "filename"))) SetStringAttribute(n, "filename", s);
    if ((s = el_attr(e, "package"))) SetStringAttribute(n, "package", s);
}

static void build_pins(OctNode *n, El *e)
{
    int i;
    for (i = 0; i < e->nkids; i++) {
        El *k = e->kids[i];
        const char *name = el_attr(k, "name"), *ts = el_attr(k, "type");
        Pin *p = find_pin(n, name);
        int t;
        if (strcmp(k->tag, "pin") || !p) continue;
        t = ts ? (int)read_num(&ts) : 0;
        if (t <= 0 || t >= NT_COUNT) { connect(n, p, NULL); continue; }
        connect(n, p, node_new(t, name));
        apply_attrs(p->child, k);
        build_pins(p->child, k);
    }
}

API OctNode *LoadMaterialFromOCS(const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    char *text;
    long len;
    El *root = NULL;
    OctNode *n = NULL;
    const char *ts;
    int t;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    len = ftell(f);
    fseek(f, 0, SEEK_SET);
    if (len < 0 || len > (1L << 26) || !(text = malloc(len + 1))) { fclose(f); return NULL; }
    len = (long)fread(text, 1, len, f);
    text[len] = 0;
    fclose(f);
    X = text;
    if (!skip_misc() && *X) root = parse_el(0);
    if (root && !skip_misc() && !*X && !strcmp(root->tag, "material") && (ts = el_attr(root, "type"))) {
        t = (int)read_num(&ts);
        if (t >= NT_GLOSSY && t <= NT_PORTAL) {
            const char *name = el_attr(root, "name");
            n = node_new(t, NULL);
            if (name) SetName(n, name);
            apply_attrs(n, root);
            build_pins(n, root);
        }
    }
    el_free(root);
    free(text);
    return n;
}
