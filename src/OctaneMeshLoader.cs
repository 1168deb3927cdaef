/*
 * Converts the visible 3D geometry of an AutoCAD drawing into one flat polygon mesh for the render
 * engine. ExtractSceneGeometry scans the database handle range to group entities by owning block
 * and to count model-space objects. It then walks model space through ProcessBlock, which recurses
 * into block references with a composed transform and sends each transformed copy to a
 * type-specific Process method. Those methods append into shared fixed-size arrays of vertices,
 * normals, UVWs and per-corner indices and advance four running counters, while CheckMaxPolygons
 * raises the abort flag when polygon capacity is reached. ConnectMaterials must run afterwards: it
 * hands the filled array prefixes and the material names to the engine, evaluates the mesh and
 * wires it and its material nodes into the current render target.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using System.Runtime.InteropServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using BrepEntity = Autodesk.AutoCAD.BoundaryRepresentation.BrepEntity;
using BrepFace = Autodesk.AutoCAD.BoundaryRepresentation.Face;
using Face = Autodesk.AutoCAD.DatabaseServices.Face;
using Surface = Autodesk.AutoCAD.DatabaseServices.Surface;
using NurbSurface = Autodesk.AutoCAD.DatabaseServices.NurbSurface;



namespace Cysarel.OctaneRender.AutoCADPlugin
{
    /// <summary>
    /// Nothing in the class resets the running counters, the scene-object counts or the block
    /// dictionary; ExtractSceneGeometry only reallocates the buffers. The state therefore assumes
    /// one extraction followed by one ConnectMaterials per instance.
    /// </summary>
    class OctaneMeshLoader
    {
        /// <summary>
        /// Polygon capacity, read from configuration when the object is built. It sizes the
        /// per-polygon arrays directly and, multiplied by four, the per-vertex and per-corner
        /// arrays. For example, 500,000 gives 2,000,000 slots for vertices, normals, UVWs and
        /// corner indices.
        /// </summary>
        private long m_MaxPolygons = UiManager.GetConfiguration().m_ConfigurationData.MaximumPolygons;
        public int m_LoadStage = 1; //1 for loading, 2 voxelizing, 3 Connecting Materials

        /// <summary>
        /// Multiplier applied to the raw u and v parameters of each tessellated NURBS point in
        /// ProcessNurbSurface. For example, parameters (10, 5) give the UVW (0.8, 0.4, 0).
        /// </summary>
        private const double NURBS_SCALE_FACTOR = 0.08;


        /// <summary>
        /// Engine handle of the single object mesh that receives all gathered geometry. It stays
        /// IntPtr.Zero until ConnectMaterials creates it, after extraction has finished.
        /// </summary>
        private IntPtr m_ObjectMesh = IntPtr.Zero;


        /// <summary>
        /// Fraction of an object's bounding-box diagonal that becomes the faceter's maximum edge
        /// length for NURBS surfaces and polygon meshes. For example, a diagonal of 50 and a value
        /// of 0.02 allow edges of at most 1 drawing unit.
        /// </summary>
        private double m_FaceterMaxEdgeLength = UiManager.GetConfiguration().m_ConfigurationData.SurfaceTriangulationLOD;

        /// <summary>
        /// Maps each owning block table record id to the ids of the entities it owns, in ascending
        /// handle order, and is filled once by the handle scan. ProcessBlock reads block contents
        /// from here rather than from the block records themselves, and a block that owns no entity
        /// has no key.
        /// </summary>
        private Dictionary<ObjectId, List<ObjectId>> m_BlockReferenceDictionary = new Dictionary<ObjectId, List<ObjectId>>();
        /// <summary>
        /// Set whenever the scan meets an entity whose owner is named model space, so it ends up
        /// holding that block's id. It stays Null if no such entity exists.
        /// </summary>
        private ObjectId m_ModelSpaceBlockId = ObjectId.Null;

        /// <summary>
        /// Set only as the final statement of ExtractSceneGeometry, after the transaction is
        /// committed. It is still reached when the extraction's try block caught an exception.
        /// </summary>
        public bool m_ThreadFinished;
        /// <summary>
        /// Checked at the start of each block entity and inside the brep face, mesh element and
        /// tessellated polygon loops. CheckMaxPolygons and a SubDMesh without matching normals set
        /// it, and the field is public so outside code can set it as well. Once it is true,
        /// ConnectMaterials returns without creating anything.
        /// </summary>
        public bool m_AbortLoad;

        /// <summary>
        /// Transform from the current block's coordinates to world coordinates, assigned by
        /// ProcessBlock for each entity. GetTransformedCopy applies it to the clones, and
        /// ProcessPolyFaceMesh applies it by hand because it reads the untransformed database mesh.
        /// </summary>
        private Matrix3d m_CurrentBlockTransform = Matrix3d.Identity;

        /// <summary>
        /// Layout of the output buffers. m_Vertices holds positions, and the three Poly*Indices
        /// arrays hold one entry per polygon corner. m_VerticesPerPoly and m_PolyMaterialIndices
        /// hold one entry per polygon. m_Normals and m_Uvws share one index space, so every
        /// corner's normal index equals its UVW index in every Process method.
        /// </summary>
        public ApiVector[] m_Vertices;
        private int[] m_PolyVertexIndices;
        private int[] m_VerticesPerPoly;
        private ApiVector[] m_Normals;
        private int[] m_NormalsCount;
        private int[] m_PolyNormalIndices;
        private ApiVector[] m_Uvws;
        private int[] m_PolyUvwIndices;
        private int[] m_PolyMaterialIndices;

        /// <summary>
        /// Fill counts for the buffers: m_VertexIndex for m_Vertices, m_UvNormalIndex for m_Normals
        /// and m_Uvws, m_PolygonIndex for polygons and m_PolygonVertexIndex for corners. Each
        /// Process method writes at these positions and advances them, and ConnectMaterials passes
        /// them to the engine as array lengths.
        /// </summary>
        int m_VertexIndex = 0;
        int m_UvNormalIndex = 0;
        int m_PolygonIndex = 0;
        int m_PolygonVertexIndex = 0;
        /// <summary>
        /// Material keys, either Material ids or layer ids, whose index is stored per polygon. The
        /// first key added is ObjectId.Null.
        /// </summary>
        MaterialLookupInt _materials;

        public int m_NumElements;

        /// <summary>
        /// Count of model-space objects of meshable types, taken during the handle scan before any
        /// visibility filtering. It serves as the progress total next to CurrentSceneObject.
        /// </summary>
        private int m_NumSceneObjects;
        public int NumSceneObjects { get { return m_NumSceneObjects; } }

        /// <summary>
        /// Transaction opened by ExtractSceneGeometry for the whole walk. ProcessBlock,
        /// GetMaterialIndex and ProcessPolyFaceMesh open objects through it, so they may only run
        /// while that using block is active.
        /// </summary>
        private Transaction m_Transaction;

        /// <summary>
        /// Counted in ProcessBlock only for visible model-space entities on layers that are neither
        /// off nor frozen. For this reason it can finish below NumSceneObjects.
        /// </summary>
        private int m_CurrentSceneObject;

        public int CurrentSceneObject { get { return m_CurrentSceneObject; } }

        /// <summary>
        /// When this is true at the end of ExtractSceneGeometry, a warning about unsupported AEC
        /// geometry is printed.
        /// </summary>
        private bool m_UnsupportedGeometryWarningGiven;

        private Document m_Document;
        /// <summary>
        /// Indent width used by WriteMessage. ProcessBlock sets it per entity from the nesting
        /// depth, and ProcessSurface raises it by one for its NURBS pieces.
        /// </summary>
        private int m_Level;

        /// <summary>
        /// The configuration-backed fields above are read from UiManager as part of construction,
        /// before this body runs.
        /// </summary>
        public OctaneMeshLoader(Document doc)
        {
            m_Document = doc;
        }

        /// <summary>
        /// Returns the face's surface normal at the point nearest the given point, oriented outward
        /// from the brep. It tests a point just off the surface along the normal: if that point is
        /// not outside the body, the normal is flipped. The returned vector keeps the length
        /// GetNormal produced, and only its sign may change.
        /// </summary>
        private Vector3d GetFaceNormal(BrepFace face, Point3d point)
        {
            
            // The point need not lie on the surface, because the normal is taken at the closest
            // surface parameter.
            PointOnSurface closestPoint = face.Surface.GetClosestPointTo(point);
            var prm = closestPoint.Parameter;
            Vector3d normal = closestPoint.GetNormal(prm);
            closestPoint.Dispose();
            // compute an offset point from the original point in the normal direction
            Vector3d offset = normal.MultiplyBy(1e-6 / normal.Length);
            // The offset point sits 1e-6 drawing units from the original, because the normal was
            // first divided by its own length before scaling.
            Point3d offsetPoint = point.Add(offset);

            // determine if the offset point is inside the solid
            Autodesk.AutoCAD.BoundaryRepresentation.PointContainment containment = new Autodesk.AutoCAD.BoundaryRepresentation.PointContainment();
            bool isInside = false;
            // The returned brep entity is not used and is disposed by the using block; only the
            // containment result matters.
            using (var brep = face.Brep.GetPointContainment(offsetPoint, out containment))
            {
                // Inside and on-boundary results both count as inside, so a test point that lands
                // on the surface also flips the normal.
                if (containment != Autodesk.AutoCAD.BoundaryRepresentation.PointContainment.Outside) { isInside = true; }
            }
            return normal.MultiplyBy(isInside ? -1 : 1);
        }

        /// <summary>
        /// Runs the whole extraction: resets materials and buffers, builds the block dictionary
        /// with a handle scan, then meshes model space inside one transaction. Progress is reported
        /// through WriteMessage, and m_ThreadFinished is set at the end. ConnectMaterials depends
        /// on the buffers and counters this leaves behind.
        /// </summary>
        public void ExtractSceneGeometry()
        {
            Database db = m_Document.Database;
            // The drawing's insertion units go to HostManager before any coordinate is converted,
            // because the Process methods multiply positions by HostManager.UnitScale.
            HostManager.SetSceneUnits(db.Insunits);

            // A fresh lookup is created for each extraction, so material indices restart.
            _materials = new MaterialLookupInt();
            //All materials start with the first in the collection being null
            _materials.AddMaterial(ObjectId.Null);

            // Every buffer is allocated at full capacity up front; the Process methods never grow
            // them and rely on CheckMaxPolygons to stop in time.
            m_VerticesPerPoly   = new int[m_MaxPolygons];
            m_Vertices          = new ApiVector[m_MaxPolygons * 4];
            m_PolyVertexIndices = new int[m_MaxPolygons * 4];
            m_Normals           = new ApiVector[m_MaxPolygons * 4];
            m_NormalsCount      = new int[m_MaxPolygons * 4];
            m_PolyNormalIndices = new int[m_MaxPolygons * 4];
            m_Uvws              = new ApiVector[m_MaxPolygons * 4];
            m_PolyUvwIndices    = new int[m_MaxPolygons * 4];
            m_PolyMaterialIndices = new int[m_MaxPolygons];

            // Level 0 keeps the opening messages unindented. ProcessBlock raises the level to 1
            // for model-space entities.
            m_Level = 0;

            WriteMessage("---- Loading scene into Octane ----");

            // Start a transaction
            using (m_Transaction = m_Document.TransactionManager.StartTransaction())
            {
                try
                {
                    // Every handle from the block table's handle up to, but not including, the
                    // database handseed is tried in turn. The scan therefore reaches entities
                    // owned by every block definition, not only model space, which is what lets
                    // ProcessBlock later recurse into nested blocks.
                    var handle = m_Document.Database.BlockTableId.Handle.Value;
                    while(handle < m_Document.Database.Handseed.Value)
                    {
                        // Get object id
                        ObjectId objectId = ObjectId.Null;
                        // A Handle is built from the raw numeric value for each candidate in the
                        // range.
                        Handle h = new Handle(handle);

                        // Handle values in the range that were never assigned, or that were
                        // purged, make TryGetObjectId return false and are skipped.
                        if (db.TryGetObjectId(h, out objectId))
                        {
                            // Check if valid
                            if (
                                (objectId.IsEffectivelyErased == false) &&
                                (objectId.IsErased == false) &&
                                (objectId.IsValid == true)
                                )
                            {
                                // Get drawable and entity
                                Object obj = objectId.GetObject(OpenMode.ForRead);
                                // Objects that are not entities, such as symbol table records and
                                // dictionaries, fall out at this cast and are neither grouped nor
                                // counted.
                                Entity ent = obj as Entity;

                                // If entity
                                if (ent != null)
                                {
                                    // Add block to dictionary
                                    if (m_BlockReferenceDictionary.ContainsKey(ent.BlockId) == false)
                                    {
                                        // Each owning block gets its list the first time one of
                                        // its entities is met. Because handles ascend, every list
                                        // is in handle order.
                                        m_BlockReferenceDictionary.Add(
                                            ent.BlockId,
                                            new List<ObjectId>()
                                            );
                                    }

                                    // Store obj
                                    m_BlockReferenceDictionary[ent.BlockId].Add(objectId);


                                    // Find model space element
                                    if (ent.BlockName == "*Model_Space")
                                    {
                                        // Store model space block
                                        m_ModelSpaceBlockId = ent.BlockId;

                                        // Count Solid3d
                                        if (
                                            (obj is Solid3d) ||
                                            (obj is Section) ||
                                            (obj is Body) ||
                                            (obj is SubDMesh) ||
                                            (obj is PolyFaceMesh) ||
                                            (obj is PolygonMesh)
                                            )
                                        {
                                            m_NumSceneObjects++;
                                        }

                                        // Count surfaces
                                        if (
                                            (obj is Surface) ||
                                            (obj is NurbSurface) ||
                                            (obj is Face)
                                            )
                                        {
                                            m_NumSceneObjects++;
                                        }

                                        // Count regions and bodies
                                        if (
                                            (obj is Region) ||
                                            (obj is Body)
                                            )
                                        {
                                            m_NumSceneObjects++;
                                        }


                                    } // if model space

                                    // Each entity opened for reading in the scan is disposed once
                                    // it has been grouped and counted.
                                    ent.Dispose();

                                } // if entity

                            } // if valid

                        } // if found

                        handle++;

                    } // for each ...

                    // Model-space processing starts at level 1 with the identity transform,
                    // because model-space coordinates are already world coordinates.
                    WriteMessage("Loading Model Space objects");
                    // Process model space
                    ProcessBlock(m_ModelSpaceBlockId, Matrix3d.Identity, 1);

                    
                }
                catch(System.Exception ex)
                {
                    // Any exception during the scan or the walk is shown to the user. The commit
                    // below still runs, and geometry appended before the failure stays in the
                    // buffers.
                    UiManager.DisplayException("ExtractSceneGeometry", ex);
                }
                // Commit the changes and dispose of the transaction
                m_Transaction.Commit();

            } // using transaction

            // This flag is read here, after the transaction has been disposed, so the warning
            // appears once at the end of the log.
            if (m_UnsupportedGeometryWarningGiven)
            {
                WriteMessage("WARNING: Unsupported AEC geometry found.  Convert to Solids prior to rendering.\n");
            }

            WriteMessage("---- Finished ----\n");

            // This is the last statement, so anything waiting on the flag sees finished buffers
            // and counters.
            m_ThreadFinished = true;
        }

        /// <summary>
        /// Meshes the entities of one block, mapping them to world space with blockTransform. It
        /// recurses into nested block references with the transforms composed, and level gives the
        /// nesting depth for the log. Runtime exceptions end only this block's remaining entities
        /// and are caught below.
        /// </summary>
        public void ProcessBlock(ObjectId blockId, Matrix3d blockTransform, int level)
        {
            try
            {
                // Iterate through objects in block (a block without entities has no entry)
                List<ObjectId> objectIds;
                // A block that owns no entity has no dictionary entry, so this returns before
                // touching anything.
                if (!m_BlockReferenceDictionary.TryGetValue(blockId, out objectIds))
                {
                    return;
                }
                foreach(ObjectId objectId in objectIds)
                {
                    // Abort is checked before each entity, so a polygon limit reached deep in a
                    // nested block also stops every enclosing block.
                    if (m_AbortLoad)
                    {
                        return;
                    }

                    // Entities are opened through the ambient transaction started by
                    // ExtractSceneGeometry.
                    Object obj = objectId.GetObject(OpenMode.ForRead);
                    Entity ent = obj as Entity;

                    // If entity
                    if (ent != null && ent.Visible)
                    {
                        // Check if layer is visible
                        LayerTableRecord ltr =
                            m_Transaction.GetObject(ent.LayerId, OpenMode.ForRead) as LayerTableRecord;
                        // Entities on layers that are off or frozen are skipped, together with any
                        // block contents they would have expanded.
                        if (ltr.IsOff == false && ltr.IsFrozen == false)
                        {
                            // Count
                            if (blockId == m_ModelSpaceBlockId)
                            {
                                // Count Solid3d
                                if (
                                    (obj is Solid3d) ||
                                    (obj is Section) ||
                                    (obj is Body) ||
                                    (obj is SubDMesh) ||
                                    (obj is PolyFaceMesh) ||
                                    (obj is PolygonMesh)
                                    )
                                {
                                    m_CurrentSceneObject++;
                                }

                                // Count regions
                                if(
                                    (obj is Region) ||
                                    (obj is Body)
                                    )
                                {
                                    m_CurrentSceneObject++;
                                }

                                // Count surfaces
                                if (
                                    (obj is Surface) ||
                                    (obj is NurbSurface) ||
                                    (obj is Face)
                                    )
                                {
                                    m_CurrentSceneObject++;
                                }
                            }

                            // Both fields are reassigned for every entity because the recursive
                            // call below overwrites them. Without this, siblings after a nested
                            // block would inherit the inner block's depth and transform.
                            m_Level = level;
                            m_CurrentBlockTransform = blockTransform;

                            // Clone at origin
                            Entity entityClone = null;
                            try
                            {
                                // Block references are copied untransformed because their own
                                // BlockTransform is composed with blockTransform for the recursive
                                // call. Applying m_CurrentBlockTransform here as well would move
                                // their contents twice.
                                if(ent is BlockReference)
                                {
                                    entityClone = ent.GetTransformedCopy(Matrix3d.Identity);
                                }
                                else if(ent is BlockBegin || ent is BlockEnd || ent is SequenceEnd)
                                {
                                    // Block delimiters, sequence ends, 2D vertices and polyface
                                    // face records have no geometry of their own and leave the
                                    // clone null, so nothing is dispatched for them.
                                    entityClone = null;
                                }
                                else if(ent is Vertex2d || ent is FaceRecord)
                                {

                                }
                                else
                                {
                                    // All other entities are copied straight into world space. For
                                    // example, a solid in a block inserted at (10, 0, 0) comes out
                                    // already shifted by 10 along X.
                                    entityClone = ent.GetTransformedCopy(m_CurrentBlockTransform);
                                }
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                // A copy that AutoCAD cannot transform is only logged to the
                                // debugger, and that entity is skipped.
                                System.Diagnostics.Debug.WriteLine("ProcessBlock exception");
                            }

                            if (entityClone != null)
                            {
                                // Extract solid3d
                                Solid3d solid3d = entityClone as Solid3d;
                                Section section = entityClone as Section;
                                Body body = entityClone as Body;
                                SubDMesh subDMesh = entityClone as SubDMesh;
                                PolyFaceMesh polyFaceMesh = entityClone as PolyFaceMesh;
                                PolygonMesh polyMesh = entityClone as PolygonMesh;
                                Region region = entityClone as Region;
                                Surface surface = entityClone as Surface;
                                NurbSurface nurbSurface = entityClone as NurbSurface;
                                Face face = entityClone as Face;
                                BlockReference blockRef = entityClone as BlockReference;
                                
                                // Only one branch runs, chosen in this order. NurbSurface must be
                                // tested before Surface because a NURBS surface is also a Surface,
                                // and would otherwise take the conversion path.
                                if (solid3d != null)
                                {
                                    ProcessSolid(solid3d);
                                }
                                else if (section != null)
                                {
                                    ProcessSection(section);
                                }
                                else if (subDMesh != null)
                                {
                                    ProcessSubDMesh(subDMesh);
                                }
                                else if (polyFaceMesh != null)
                                {
                                    // the mesh in the database: its vertices and face records are opened by id
                                    ProcessPolyFaceMesh((PolyFaceMesh)ent);
                                }
                                else if (polyMesh != null)
                                {
                                    ProcessPolygonMesh(polyMesh);
                                }
                                else if (nurbSurface != null)
                                {
                                    ProcessNurbSurface(nurbSurface);
                                }
                                else if (surface != null)
                                {
                                    ProcessSurface(surface);
                                }
                                else if (region != null)
                                {
                                    ProcessRegion(region);
                                }
                                else if (body != null)
                                {
                                    ProcessBody(body);
                                }
                                else if (face != null)
                                {
                                    ProcessFace(face);
                                }
                                else if (blockRef != null)
                                {   
                                    WriteMessage("Processing Block" + blockRef.Id.ToString());                                                              
                                    // PostMultiplyBy puts the reference's own transform on the
                                    // right, so the inner transform is applied first. For example,
                                    // a reference at (10, 0, 0) containing a reference at (0, 5,
                                    // 0) places the inner block's contents at an offset of (10, 5,
                                    // 0).
                                    ProcessBlock(blockRef.BlockTableRecord, blockTransform.PostMultiplyBy(blockRef.BlockTransform), level + 1);
                                }
                            
                                // The clone is disposed only after any recursion into its block
                                // has returned.
                                entityClone.Dispose();
                            }
                        }

                        // The layer record is disposed for every visible entity, whether or not
                        // the layer passed the check.
                        ltr.Dispose();

                    } // if entity
                    
                    ent.Dispose();

                } // for each
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                WriteMessage("Exception processing Block");
            }
         
        }

        /// <summary>
        /// Hands the gathered buffers to the engine as one object mesh, evaluates it, attaches it
        /// to the current render target through a transform node, and connects a material node for
        /// every material key. It must follow ExtractSceneGeometry on the same instance, and it
        /// reads the drawing stored at construction.
        /// </summary>
        public void ConnectMaterials()
        {

            // An aborted load creates no engine objects at all.
            if (m_AbortLoad)
            {
                return;
            }

            // With no polygons or no vertices, the mesh is never created and the user is told so.
            if(m_PolygonIndex == 0 || m_VertexIndex == 0)
            {
                MessageBox.Show("No scene geometry was visible to render");
                return;
            }

            m_ObjectMesh = OctaneWrapper.CreateObjectMesh();

            // the drawing loaded, whichever is active now
            Document document = m_Document;

            m_LoadStage = 2;

            // Create array of mat names
            IntPtr[] materialNames = new IntPtr[_materials.Count];
            int materialNameIndex = 0;

            using (Transaction transaction = document.TransactionManager.StartTransaction())
            {
                foreach(ObjectId objId in _materials.Keys)
                {
                    // The Null key, which was added first in ExtractSceneGeometry, is named
                    // "Unknown". That is the same pin name wired to a fallback material further
                    // down.
                    if (objId == ObjectId.Null)
                    {
                        materialNames[materialNameIndex++] = Marshal.StringToHGlobalAnsi("Unknown");
                        continue;
                    }

                    // Keys come from GetMaterialIndex and are either Material ids or, for ByLayer
                    // materials, layer ids. The layer branch handles the second kind.
                    Material material = transaction.GetObject(objId, OpenMode.ForRead, false) as Material;
                    if(material != null)
                    {
                        materialNames[materialNameIndex++] = Marshal.StringToHGlobalAnsi(material.Name);
                        material.Dispose();
                    }
                    else
                    {
                        // if we get here it may be a layer
                        LayerTableRecord layer = transaction.GetObject(objId, OpenMode.ForRead, false) as LayerTableRecord;
                        materialNames[materialNameIndex++] = Marshal.StringToHGlobalAnsi(layer.Name);
                        layer.Dispose();
                    }
                }
                transaction.Commit();
            }

            // Each call passes a reference to the first element and a count, so only the filled
            // prefix of each full-capacity buffer is read.
            OctaneWrapper.SetVerticesPerPoly(m_ObjectMesh, ref m_VerticesPerPoly[0], m_PolygonIndex);
            OctaneWrapper.SetVertices(m_ObjectMesh, ref m_Vertices[0], m_VertexIndex);
            OctaneWrapper.SetPolyVertexIndices(m_ObjectMesh, ref m_PolyVertexIndices[0], m_PolygonVertexIndex);
            // Normals and UVWs share the m_UvNormalIndex count, and all three corner-index arrays
            // share m_PolygonVertexIndex, because every corner carries one entry in each.
            OctaneWrapper.SetNormals(m_ObjectMesh, ref m_Normals[0], m_UvNormalIndex);
            OctaneWrapper.SetPolyNormalIndices(m_ObjectMesh, ref m_PolyNormalIndices[0], m_PolygonVertexIndex);
            OctaneWrapper.SetUvws(m_ObjectMesh, ref m_Uvws[0], m_UvNormalIndex);
            OctaneWrapper.SetPolyUvwIndices(m_ObjectMesh, ref m_PolyUvwIndices[0], m_PolygonVertexIndex);
            OctaneWrapper.SetPolyMaterialIndices(m_ObjectMesh, ref m_PolyMaterialIndices[0], m_PolygonIndex);
            OctaneWrapper.SetMaterialNames(m_ObjectMesh, ref materialNames[0], _materials.Count);
            // the engine has copied the names
            foreach (IntPtr materialName in materialNames)
            {
                // Freed straight after SetMaterialNames, since the engine has copied the names by
                // then.
                Marshal.FreeHGlobal(materialName);
            }

            UiManager.GetSetupForm().SetStatusText("Voxelizing. Pls wait...");
            // Evaluation happens while the status text shows voxelizing, after all buffers and
            // names have been set.
            OctaneWrapper.EvaluateMesh(m_ObjectMesh);

            // Create node to combine the object mesh
            IntPtr combinedMesh = OctaneWrapper.CreateNode((int)Cysarel.OctaneRender.NodeType.NT_NODE_TRANSFORM);
            OctaneWrapper.SetInt3Param(combinedMesh, 0, new Int3(2, 0, 0));

            // Set Combined mesh to main rendertarget
            IntPtr targetNode = RenderManager.GetCurrentRenderTargetNode().m_OctaneApiNode;
            OctaneWrapper.SetPinNodeByPinName(targetNode, "mesh", combinedMesh);
            OctaneWrapper.SetPinNodeByPinNumber(combinedMesh, 0, m_ObjectMesh);

            // Connect Materials
            foreach (ObjectId objId in _materials.Keys)
            {
                // The Null key gets a diffuse material with an all-zero diffuse colour. It is
                // connected to the mesh pin named "Unknown", which matches the name given to the
                // Null key earlier.
                if (objId == ObjectId.Null)
                {
                    IntPtr matNode = OctaneWrapper.CreateNode((int)Cysarel.OctaneRender.NodeType.NT_MAT_DIFFUSE);
                    IntPtr difPin = OctaneWrapper.GetPinNodeByName(matNode, "diffuse");
                    OctaneWrapper.SetFloat4Param(difPin, 0, new Float4(0.0f, 0.0f, 0.0f, 0.0f));
                    OctaneWrapper.SetPinNodeByPinName(m_ObjectMesh, "Unknown", matNode);
                    continue;
                }

                // Other keys are resolved through MaterialManager. A key with no node there leaves
                // its mesh pin unconnected.
                ElementIndex index = new ElementIndex(objId);
                Node n = MaterialManager.GetMaterialNode(index);
                if (n != null)
                {
                    // Engine nodes are created on demand for material nodes that have not been
                    // built yet, before their handle is used.
                    if (n.m_OctaneApiNode == IntPtr.Zero)
                    {
                        n.CreateOctaneApiNodesForAllPins();
                    }

                    OctaneWrapper.SetPinNodeByPinName(m_ObjectMesh, n.m_PinName, n.m_OctaneApiNode);
                }
            }

        }

        /// <summary>
        /// Returns this entity's index in the material lookup and adds the key if needed. The key
        /// is the layer id when the material is ByLayer, and the entity's material id otherwise.
        /// Runtime exceptions give index 0.
        /// </summary>
        private int GetMaterialIndex(Entity entity)
        {
            try
            {
                ObjectId materialSourceId = entity.MaterialId;
                // A ByLayer material is keyed by the layer, so ConnectMaterials later names it
                // after the layer.
                if (entity.Material == "ByLayer")
                {
                    materialSourceId = entity.LayerId;
                }
                else if (entity.Material == "")
                {
                    // When the Material property is empty, the material object is opened instead,
                    // and its own name decides whether the layer is used as the key.
                    Material mat = m_Transaction.GetObject(entity.MaterialId, OpenMode.ForRead, false)
                        as Material;
                    if (mat != null)
                    {
                        if (mat.Name == "ByLayer")
                        {
                            materialSourceId = entity.LayerId;
                        }
                        mat.Dispose();
                    }
                }
                return _materials.AddMaterial(materialSourceId);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {    }
            // Reached only through the catch, which gives the entity the index 0.
            return 0;
        }


        /// <summary>
        /// Emits one four-corner polygon for an AutoCAD 3D face, with a flat normal shared by all
        /// corners. Each corner gets its own vertex, normal and UVW slot, and nothing is shared
        /// with other faces.
        /// </summary>
        void ProcessFace(Face face)
        {
            try
            {
                WriteMessage("Processing Face " + face.Id.ToString());

                // Get material
                int materialIndex = GetMaterialIndex(face);

                // The flat normal is the cross product of the first two edges from corner 0. For
                // example, A = (1, 0, 0) and B = (0, 1, 0) give (0, 0, 1).
                Vector3d A = face.GetVertexAt(1) - face.GetVertexAt(0);
                Vector3d B = face.GetVertexAt(2) - face.GetVertexAt(0);
               
                double nX = A.Y * B.Z - A.Z * B.Y;
                double nY = A.Z * B.X - A.X * B.Z;
                double nZ = A.X * B.Y - A.Y * B.X;
                // If the first three corners are collinear, the length is zero and double division
                // turns the normal components into NaN rather than throwing.
                float length = (float)Math.Sqrt(nX * nX + nY * nY + nZ * nZ);
                nX = nX / length;
                nY = nY / length;
                nZ = nZ / length;

                // The normal is built from unscaled coordinates, which does not change its
                // direction once it is normalised.
                ApiVector normal  = HostManager.ConvertAxis(nX, nY, nZ);

                Point3d faceVertex = face.GetVertexAt(0);
                
                // Positions are scaled to scene units before the axis conversion, the same as in
                // every other path that writes m_Vertices.
                m_Vertices[m_VertexIndex] = HostManager.ConvertAxis(
                faceVertex.X * HostManager.UnitScale, 
                faceVertex.Y * HostManager.UnitScale,
                faceVertex.Z * HostManager.UnitScale);
                
                
                m_Normals[m_UvNormalIndex] = normal;
                // UVWs are a planar projection of raw world X and Z. They are not scaled to scene
                // units, so texture size follows drawing units.
                m_Uvws[m_UvNormalIndex] = HostManager.ConvertAxis(
                faceVertex.X,
                faceVertex.Z,
                0);

                // Corner, normal and UVW indices point at the slots just written, and the counters
                // then advance by one for this corner.
                m_PolyVertexIndices[m_PolygonVertexIndex] = m_VertexIndex;
                m_PolyNormalIndices[m_PolygonVertexIndex] = m_UvNormalIndex;
                m_PolyUvwIndices[m_PolygonVertexIndex]    = m_UvNormalIndex;
                m_UvNormalIndex++;
                m_PolygonVertexIndex++;
                m_VertexIndex++;

                faceVertex = face.GetVertexAt(1);
                m_Vertices[m_VertexIndex] = HostManager.ConvertAxis(
                faceVertex.X * HostManager.UnitScale,
                faceVertex.Y * HostManager.UnitScale,
                faceVertex.Z * HostManager.UnitScale);
                
                m_Normals[m_UvNormalIndex]  = normal;
                m_Uvws[m_UvNormalIndex]     = HostManager.ConvertAxis(
                faceVertex.X,
                faceVertex.Z,
                0);

                m_PolyVertexIndices[m_PolygonVertexIndex] = m_VertexIndex;
                m_PolyNormalIndices[m_PolygonVertexIndex] = m_UvNormalIndex;
                m_PolyUvwIndices[m_PolygonVertexIndex]    = m_UvNormalIndex;
                m_PolygonVertexIndex++;
                m_VertexIndex++;
                m_UvNormalIndex++;

                faceVertex = face.GetVertexAt(2);
                m_Vertices[m_VertexIndex] = HostManager.ConvertAxis(
                    faceVertex.X * HostManager.UnitScale,
                    faceVertex.Y * HostManager.UnitScale,
                    faceVertex.Z * HostManager.UnitScale
                    );
                m_Normals[m_UvNormalIndex]  = normal;
                m_Uvws[m_UvNormalIndex]     = HostManager.ConvertAxis(
                faceVertex.X,
                faceVertex.Z,
                0);

                m_PolyVertexIndices[m_PolygonVertexIndex] = m_VertexIndex;
                m_PolyNormalIndices[m_PolygonVertexIndex] = m_UvNormalIndex;
                m_PolyUvwIndices[m_PolygonVertexIndex]    = m_UvNormalIndex;
                m_PolygonVertexIndex++;
                m_VertexIndex++;
                m_UvNormalIndex++;

                faceVertex = face.GetVertexAt(3);
                m_Vertices[m_VertexIndex] = HostManager.ConvertAxis(
                    faceVertex.X * HostManager.UnitScale,
                    faceVertex.Y * HostManager.UnitScale,
                    faceVertex.Z * HostManager.UnitScale
                    );
                m_Normals[m_UvNormalIndex]  = normal;
                m_Uvws[m_UvNormalIndex]     = HostManager.ConvertAxis(
                faceVertex.X,
                faceVertex.Z,
                0);

                m_PolyVertexIndices[m_PolygonVertexIndex] = m_VertexIndex;
                m_PolyNormalIndices[m_PolygonVertexIndex] = m_UvNormalIndex;
                m_PolyUvwIndices[m_PolygonVertexIndex]    = m_UvNormalIndex;
                m_PolygonVertexIndex++;
                m_VertexIndex++;
                m_UvNormalIndex++;

                // Always four corners, so polygon capacity and corner capacity grow together at a
                // ratio of one to four.
                m_VerticesPerPoly[m_PolygonIndex] = 4;
                m_PolyMaterialIndices[m_PolygonIndex] = materialIndex;
                m_PolygonIndex++;
                
                CheckMaxPolygons();

            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                WriteMessage("Exception processing Face");
            }

        }

        /// <summary>
        /// Appends a polyface mesh by reading its vertex and face-record subentities through the
        /// transaction. Vertices are appended in enumeration order, and each face record becomes
        /// one polygon of up to four corners that points back into them.
        /// </summary>
        void ProcessPolyFaceMesh(PolyFaceMesh polyFaceMesh)
        {
            try
            {
                WriteMessage("Processing PolyFaceMesh " + polyFaceMesh.Id.ToString());

                // Offsets are taken before any vertex is appended, so the 1-based face-record
                // numbers can be turned into buffer indices.
                int vertexOffset = m_VertexIndex;
                int uvNormalOffset = m_UvNormalIndex;

                // Get material
                int materialIndex = GetMaterialIndex(polyFaceMesh);

                // Enumeration yields the ids of the vertices and face records
                foreach (ObjectId id in polyFaceMesh)
                {
                    DBObject obj = m_Transaction.GetObject(id, OpenMode.ForRead);
                    //Get vertices
                    if (obj is PolyFaceMeshVertex)
                    {
                        PolyFaceMeshVertex vertex = (PolyFaceMeshVertex)obj;
                        
                        // The mesh is the untransformed database entity, so the current block
                        // transform is applied to each vertex here.
                        Point3d position = vertex.Position.TransformBy(m_CurrentBlockTransform);
                        m_Vertices[m_VertexIndex] = HostManager.ConvertAxis(
                            position.X * HostManager.UnitScale, position.Y * HostManager.UnitScale, position.Z * HostManager.UnitScale);

                        // Placeholder zero normals are stored; this path does not compute normals
                        // from the faces.
                        m_Normals[m_UvNormalIndex] = HostManager.ConvertAxis( 0, 0, 0);
                        // UVWs use the transformed but unscaled X and Z, as ProcessFace does.
                        m_Uvws[m_UvNormalIndex] = HostManager.ConvertAxis(position.X, position.Z, 0);

                        m_VertexIndex++;
                        m_UvNormalIndex++;
                    }
                    // Get face
                    else if(obj is FaceRecord)
                    {
                        FaceRecord face = (FaceRecord)obj;
                        int vertexNum = 0;

                        // A face record always has four vertex slots, so all four are read.
                        for (short i = 0; i < 4; i++)
                        {
                            // negative where the edge from this vertex is invisible
                            int vertexIndex = Math.Abs((int)face.GetVertexAt(i));
                            // A zero slot marks an unused corner, so triangles produce three
                            // corners.
                            if (vertexIndex != 0)
                            {
                                vertexNum++;
                                // Numbers are 1-based and the sign was removed above. For example,
                                // the record (1, -2, 3, 0) with offset 100 yields the corners 100,
                                // 101 and 102.
                                m_PolyVertexIndices[m_PolygonVertexIndex] = vertexIndex - 1 + vertexOffset;
                                m_PolyNormalIndices[m_PolygonVertexIndex] = vertexIndex - 1 + uvNormalOffset;
                                m_PolyUvwIndices[m_PolygonVertexIndex] = vertexIndex - 1 + uvNormalOffset;
                                m_PolygonVertexIndex++;
                            }
                        }
                        // The corner count is the number of non-zero slots, so it can be 3 or 4,
                        // or less for degenerate records.
                        m_VerticesPerPoly[m_PolygonIndex] = vertexNum;
                        m_PolyMaterialIndices[m_PolygonIndex] = materialIndex;
                        m_PolygonIndex++;
                        CheckMaxPolygons();
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                WriteMessage("Exception processing PolyFaceMesh");
            }
            catch (System.Exception)
            {
                WriteMessage("Exception processing PolyFaceMesh");
            }
        }


        /// <summary>
        /// Computes the flat normal of the triangle p1, p2, p3 and writes it into the normal slots
        /// used by the three corners that start at polyVertexIndex. Those corners' normal indices
        /// must already be set. A vertex shared by several triangles keeps the normal of the last
        /// triangle written.
        /// </summary>
        private void CalculateNormal(int polyVertexIndex, Point3d p1, Point3d p2, Point3d p3)
        {
            // Calculate normal for first polygon
            Vector3d A = p2 - p1;
            Vector3d B = p3 - p1;

            double nX = A.Y * B.Z - A.Z * B.Y;
            double nY = A.Z * B.X - A.X * B.Z;
            double nZ = A.X * B.Y - A.Y * B.X;
            float length = (float)Math.Sqrt(nX * nX + nY * nY + nZ * nZ);
            nX = nX / length;
            nY = nY / length;
            nZ = nZ / length;

            ApiVector normal = HostManager.ConvertAxis(nX, nY, nZ);

            // The normal indices of the three corners select which shared normal slots are
            // overwritten, replacing the placeholders stored with the vertices.
            m_Normals[m_PolyNormalIndices[polyVertexIndex + 0]] = normal;
            m_Normals[m_PolyNormalIndices[polyVertexIndex + 1]] = normal;
            m_Normals[m_PolyNormalIndices[polyVertexIndex + 2]] = normal;
        }


        /// <summary>
        /// Writes to the AutoCAD command line only when diagnostics are enabled, indented by
        /// m_Level spaces.
        /// </summary>
        private void WriteMessage(string message)
        {
            // The padding string has fifteen spaces, so a level above fifteen would make Substring
            // throw.
            string msgStr = "               ".Substring(0, m_Level) + message;

            if (UiManager.Configuration.DisplayDiagnostics)
            {
                  // BeginInvoke queues the write on the setup form's thread and returns without
                  // waiting. The already-built msgStr is captured, so later changes to m_Level do
                  // not affect it.
                  UiManager.GetSetupForm().BeginInvoke(new Action(() =>
                      {
                          m_Document.Editor.WriteMessage("\n" + msgStr);
                      }));
            }

        }


        /// <summary>
        /// Solids are meshed through their boundary representation. Runtime exceptions are logged,
        /// and the load continues with the next entity.
        /// </summary>
        void ProcessSolid(Solid3d solid3d)
        {
            try
            {
                WriteMessage("Processing Solid " + solid3d.Id.ToString());
                ProcessByBrep(solid3d);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                WriteMessage("Exception processing Solid");
            }
        }

        /// <summary>
        /// Tessellates every face of the entity's brep into triangles and appends them with
        /// per-node normals and UVWs. Vertices are shared within a face through a point lookup, but
        /// not across faces. The UVW scale depends on the analytic type of each face's underlying
        /// surface.
        /// </summary>
        void ProcessByBrep(Entity entity)
        {
            int materialIndex = GetMaterialIndex(entity);
            // The extents diagonal is computed once per entity and then scales the distance
            // tolerance of every face.
            double len = entity.GeometricExtents.MinPoint.GetVectorTo(entity.GeometricExtents.MaxPoint).Length;

            using (Brep brep = new Brep(entity))
            {
                // Cycle through the faces in the face
                // collection
                if (brep != null)
                {
                    foreach (BrepFace face in brep.Faces)
                    {
                        if (m_AbortLoad)
                        {
                            break;
                        }

                        // Defaults apply to faces without an external bounded surface: a scale of
                        // 1 and no swapping or banding of the UVW.
                        double rad = 1.0;
                        bool sideOnAxis = false;
                        bool bandedSurface = false;

                        Vector3d faceNormal = new Vector3d(0.0, 1.0, 0.0);

                        ExternalBoundedSurface extSurface = face.Surface as ExternalBoundedSurface;
                        Autodesk.AutoCAD.Geometry.Surface baseSurface = null;
                        Autodesk.AutoCAD.Geometry.NurbSurface nurbSurface = null;

                        // The base-surface type picks the UVW multiplier. The tests are
                        // independent ifs, but a surface matches only one of them.
                        if (extSurface != null)
                        {
                            baseSurface = extSurface.BaseSurface;
                            if (baseSurface != null)
                            {
                                
                                if ( (baseSurface as Cone)  != null)
                                {
                                    Cone cone = baseSurface as Cone;
                                    // Curved primitives multiply their radius by pi. For example,
                                    // a cylinder of radius 2 gives a multiplier of about 6.2832.
                                    rad = cone.BaseRadius * 3.1415926536;
                                }

                                if ((baseSurface as Sphere) != null)
                                {
                                    Sphere sphere = baseSurface as Sphere;
                                    rad = sphere.Radius * 3.1415926536;
                                    sideOnAxis = true;
                                }

                                if  ((baseSurface as Torus) != null)
                                {
                                    Torus torus = baseSurface as Torus;
                                    rad = torus.MinorRadius * 3.1415926536;
                                    bandedSurface = true;
                                }

                                if ((baseSurface as Plane) != null)
                                {
                                    rad = 3.2;
                                }

                                if ((baseSurface as Cylinder) != null)
                                {
                                    Cylinder cyl = baseSurface as Cylinder;
                                    rad = cyl.Radius * 3.1415926536;
                                    sideOnAxis = true;
                                }

                                if ((baseSurface as Autodesk.AutoCAD.Geometry.NurbSurface) != null)
                                {
                                    nurbSurface = baseSurface as Autodesk.AutoCAD.Geometry.NurbSurface;
                                    double maxPU = nurbSurface.UKnots.EndParameter;
                                    double maxPV = nurbSurface.VKnots.EndParameter;
                                    rad = 100;
                                }
                            }
                        }

                        // A new control is made for every face and disposed at the end of that
                        // face's iteration.
                        Mesh2dControl mc = new Mesh2dControl();
                        // The distance tolerance scales with object size. For example, a diagonal
                        // of 200 and an LOD of 0.01 give a tolerance of 2 drawing units.
                        mc.DistanceTolerance = len * UiManager.Configuration.SolidTriangulationLOD;
                        // The smoothing angle is converted from degrees to radians. For example,
                        // 30 degrees gives about 0.5236.
                        mc.AngleTolerance = UiManager.Configuration.SmoothingAngle / 180.0 * 3.1415926536;
                        // Requesting triangles only keeps every element to three nodes, which fits
                        // the four-corners-per-polygon capacity.
                        mc.ElementShape = Element2dShape.AllTriangles;

                        // Use Mesh2d filter to generate mesh of
                        // brep
                        using (Mesh2dFilter mf = new Mesh2dFilter())
                        {
                            mf.Insert(face, mc);

                            try
                            {
                                using (Mesh2d m = new Mesh2d(mf))
                                {

                                    //Insert the new vertioes, so we can find and connect them later
                                    int pointOffset = m_VertexIndex;

                                    // The lookup is local to one face, so vertices on an edge
                                    // shared by two faces are written once for each face.
                                    VertexLookupInt vertexLookup = new VertexLookupInt();

                                    // Extract mesh info
                                    foreach (Element2d element in m.Element2ds)
                                    {
                                        if (m_AbortLoad)
                                        {
                                            break;
                                        }

                                        int connectedPolyVertIndex = 0;

                                        Element2dNodeEnumerator nodeEnumerator = element.Nodes.GetEnumerator();
                                        while (nodeEnumerator.MoveNext())
                                        {
                                            Autodesk.AutoCAD.BoundaryRepresentation.Node node = nodeEnumerator.Current;
                                            Point2d pureUVpoint = nodeEnumerator.GetParamPoint();
                                            Point3d normal = nodeEnumerator.GetSurfaceNormal();
                                            // One vertex is written below for each distinct key,
                                            // so nodes whose points give the same key share a
                                            // vertex index.
                                            PointInt p = new PointInt(node.Point);
                                            int pointIndex = vertexLookup.AddVertex(p);

                                            // Normals and UVWs are stored per node, not per
                                            // deduplicated vertex, which lets corners on a shared
                                            // point carry different normals and UVWs.
                                            m_Normals[m_UvNormalIndex] = HostManager.ConvertAxis(normal.X, normal.Y, normal.Z);

                                            // Spheres and cylinders swap the two surface
                                            // parameters. For example, a cylinder of radius 2 at
                                            // unit scale 1 with parameters (1.5708, 10) gives
                                            // about (62.83, 9.87).
                                            if (sideOnAxis)
                                            {
                                                m_Uvws[m_UvNormalIndex] = new ApiVector(
                                                    (float)(pureUVpoint.Y * HostManager.UnitScale * rad),
                                                    (float)(pureUVpoint.X * HostManager.UnitScale * rad),
                                                    0);
                                            }
                                            else
                                            {
                                                m_Uvws[m_UvNormalIndex] = new ApiVector(
                                                    (float)(pureUVpoint.X * HostManager.UnitScale * rad),
                                                    (float)(pureUVpoint.Y * HostManager.UnitScale * rad),
                                                    0);
                                            }

                                            // Torus faces replace the value set above and scale
                                            // the second parameter by pi a second time.
                                            if (bandedSurface)
                                            {
                                                m_Uvws[m_UvNormalIndex] = new ApiVector(
                                                    (float)(pureUVpoint.X * HostManager.UnitScale * rad),
                                                    (float)(pureUVpoint.Y * HostManager.UnitScale * rad * 3.1415926536),
                                                    0);
                                            }


                                            connectedPolyVertIndex++;

                                            // The corner's vertex index goes through the lookup,
                                            // while its normal and UVW index is the slot just
                                            // written for this node.
                                            m_PolyVertexIndices[m_PolygonVertexIndex] = pointIndex + pointOffset;
                                            m_PolyNormalIndices[m_PolygonVertexIndex] = m_UvNormalIndex;
                                            m_PolyUvwIndices[m_PolygonVertexIndex] = m_UvNormalIndex;
                                            m_PolygonVertexIndex++;

                                            m_UvNormalIndex++;

                                            if ((node != null) && (node.IsNull == false) && (node.IsDisposed == false))
                                            {
                                                node.Dispose();
                                            }
                                        }
                                        nodeEnumerator.Dispose();
                                        element.Dispose();

                                        // The node count from the enumerator becomes the polygon
                                        // size, which is three for all-triangle meshing.
                                        m_VerticesPerPoly[m_PolygonIndex] = connectedPolyVertIndex;
                                        m_PolyMaterialIndices[m_PolygonIndex] = materialIndex;
                                        m_PolygonIndex++;
                                        CheckMaxPolygons();
                                    }

                                    // Loop through all the new vert's we created and save them
                                    foreach (PointInt point in vertexLookup.Keys)
                                    {
                                        m_Vertices[m_VertexIndex] = HostManager.ConvertAxis(point.X, point.Y, point.Z);
                                        // cancel out the scale factored applied
                                        m_Vertices[m_VertexIndex].x /= (float)PointInt.scaleFactor;
                                        m_Vertices[m_VertexIndex].y /= (float)PointInt.scaleFactor;
                                        m_Vertices[m_VertexIndex].z /= (float)PointInt.scaleFactor;

                                        m_VertexIndex++;
                                    }

                                   m.Dispose();
                                }
                                if ((mf != null) && (mf.IsDisposed == false))
                                {
                                    mf.Dispose();
                                }
                            }

                            catch (Autodesk.AutoCAD.BoundaryRepresentation.Exception)
                            {
                                WriteMessage("BRep exception processing Solid");
                            }
                        }
                        // The loop runs once per brep face and disposes that face's geometry
                        // objects only if they are not already disposed.
                        if ((baseSurface != null) && (baseSurface.IsDisposed == false))
                        {
                            baseSurface.Dispose();
                        }
                        if ((mc != null) && (mc.IsDisposed == false))
                        {
                            mc.Dispose();
                        }
                        if ((face != null) && (face.IsNull == false) && (face.IsDisposed == false))
                        {
                            face.Dispose();
                        }
                        if ((extSurface != null) && (extSurface.IsDisposed == false))
                        {
                            extSurface.Dispose();
                        }
                        if ((baseSurface != null) && (baseSurface.IsDisposed == false))
                        {
                            baseSurface.Dispose();
                        }
                    } // Foreach (face)

                } // if brep != null

            } // using (Brep brep)

        }

		/// <summary>
		/// Appends the smoothed subdivision mesh using its own normals. UVWs are zero and polygons
		/// can have any corner count. A vertex and normal count mismatch stops the whole load.
		/// </summary>
		void ProcessSubDMesh(SubDMesh subDMesh)
		{
			try
			{
				WriteMessage("Processing SubdMesh with " + subDMesh.SubDividedVertices.Count.ToString() + " vertices");

				int vertexOffset = m_VertexIndex;
				int uvNormalOffset = m_UvNormalIndex;

				// Get material
				int materialIndex = GetMaterialIndex(subDMesh);

				// Normals are indexed in step with the vertices, so both collections must be the
				// same size.
				if (subDMesh.SubDividedVertices.Count != subDMesh.SubDividedNormalArray.Count)
				{
                    MessageBox.Show("Error : SubDMesh has no normals");
					// This aborts the entire load, not just this mesh, so ConnectMaterials will
					// also do nothing.
					m_AbortLoad = true;
				}
				else
				{
					Int32Collection subDividedFaceArray = subDMesh.SubDividedFaceArray;
					Point3dCollection subDividedVertices = subDMesh.SubDividedVertices;
					Vector3dCollection subDividedNormalArray = subDMesh.SubDividedNormalArray;

					// The clone was already transformed to world space in ProcessBlock, so the
					// vertices are only scaled and axis-converted here.
					for (int i = 0; i < subDMesh.SubDividedVertices.Count; i++)
                    {
						Point3d vertex  = subDividedVertices[i];
						Vector3d normal = subDividedNormalArray[i];

						m_Vertices[m_VertexIndex] = HostManager.ConvertAxis(
							vertex.X * HostManager.UnitScale,
							vertex.Y * HostManager.UnitScale,
							vertex.Z * HostManager.UnitScale);

                        m_Normals[m_UvNormalIndex] = HostManager.ConvertAxis( normal.X, normal.Y, normal.Z);

                        // Subdivision meshes get zero UVWs.
                        m_Uvws[m_UvNormalIndex] = new ApiVector( 0, 0, 0);

						m_VertexIndex++;
						m_UvNormalIndex++;
					}

					// Count used to track which polygons have been processed.  I assume the array is sequential with 
					// number of nodes in each poly followed immediately by the nodes, NULL, number of nodes in the next poly, etc..
					int count = 0;
					// The face array is read as a run of counts, each followed by that many vertex
					// indices. For example, [3,0,1,2,4,2,3,5,6] yields the triangle (0,1,2) and
					// the quad (2,3,5,6).
					for (int j = 0; j < subDividedFaceArray.Count; j++)
					{
						if (count == 0)
						{
							// Abort is tested only at polygon starts, so a polygon that has begun
							// is always completed.
							if (m_AbortLoad)
							{
								break;
							}
							m_VerticesPerPoly[m_PolygonIndex] = subDividedFaceArray[j];
							m_PolyMaterialIndices[m_PolygonIndex] = materialIndex;
							m_PolygonIndex++;
                            CheckMaxPolygons();
                        }
                        else
						{
							m_PolyVertexIndices[m_PolygonVertexIndex] = subDividedFaceArray[j] + vertexOffset;
							m_PolyNormalIndices[m_PolygonVertexIndex] = subDividedFaceArray[j] + uvNormalOffset;
                            m_PolyUvwIndices[m_PolygonVertexIndex]    = subDividedFaceArray[j] + uvNormalOffset;
							m_PolygonVertexIndex++;
						}
						count++;
						// count reaches the polygon's size plus one right after its last index,
						// which resets the cycle so the next entry is read as a count.
						if (count > m_VerticesPerPoly[m_PolygonIndex - 1])
                        {
							count = 0;
						}
					}
                    subDividedVertices.Dispose();
				}

			}
			catch (Autodesk.AutoCAD.Runtime.Exception)
			{
				WriteMessage("Exception processing SubDMesh");
			}
        }


        /// <summary>
        /// Appends a faceted mesh whose face array is made of four-entry groups: a corner count
        /// followed by three vertex numbers. Only triangles are kept, and each one's flat normal is
        /// written into the normals of its three vertices.
        /// </summary>
        void ProcessMeshDataCollection(MeshDataCollection md, int materialIndex, NurbSurface nurbSurface = null)
        {

            int vertexOffset = m_VertexIndex;
            int uvNormalOffset = m_UvNormalIndex;

            WriteMessage("Processing MeshDataCollection with " + md.VertexArray.Count.ToString() + " vertices");

            foreach (Point3d point in md.VertexArray)
            {
                if (m_AbortLoad)
                {
                    break;
                }

                m_Vertices[m_VertexIndex] = HostManager.ConvertAxis(
                    point.X * HostManager.UnitScale,
                    point.Y * HostManager.UnitScale,
                    point.Z * HostManager.UnitScale);

               
                // The up-pointing normal is a placeholder that CalculateNormal replaces for every
                // vertex used by a kept triangle.
                m_Normals[m_UvNormalIndex] = HostManager.ConvertAxis(0, 1, 0);

                if (nurbSurface != null)
                {
                    double u;
                    double v;

                    nurbSurface.GetParameterOfPoint(point, out u, out v);
                    Vector3d uv = new Vector3d(u, v, 0);
                }
                else
                {
                    m_Uvws[m_UvNormalIndex] = new ApiVector( 0, 0, 0);
                }

                m_VertexIndex++;
                m_UvNormalIndex++;
            }

                // The loop runs FaceArray.Count / 4 times, which assumes every group is exactly
                // four entries, so a truncated last group is not read. For example,
                // [3,0,1,2,3,2,1,3] gives two triangles.
                for (int i = 0; i < md.FaceArray.Count / 4; i++)
                {
                    if (m_AbortLoad)
                    {
                        break;
                    }

                    int n = md.FaceArray[i * 4];
                    int p1 = md.FaceArray[1 + i * 4];
                    int p2 = md.FaceArray[2 + i * 4];
                    int p3 = md.FaceArray[3 + i * 4];

                    // A group whose count is not 3 shows a message box and is skipped, and the
                    // loop moves on to the next group.
                    if (n != 3)
                    {
                        MessageBox.Show("Error : Non-3 sided polygon found in a surface");
                    }
                    else
                    {
                        int firstPolyVertexIndex = m_PolygonVertexIndex;

                        m_PolyVertexIndices[m_PolygonVertexIndex] = p1 + vertexOffset;
                        m_PolyNormalIndices[m_PolygonVertexIndex] = p1 + uvNormalOffset;
                        m_PolyUvwIndices[m_PolygonVertexIndex]    = p1 + uvNormalOffset;
                        m_PolygonVertexIndex++;

                        m_PolyVertexIndices[m_PolygonVertexIndex] = p2 + vertexOffset;
                        m_PolyNormalIndices[m_PolygonVertexIndex] = p2 + uvNormalOffset;
                        m_PolyUvwIndices[m_PolygonVertexIndex]    = p2 + uvNormalOffset;
                        m_PolygonVertexIndex++;

                        m_PolyVertexIndices[m_PolygonVertexIndex] = p3 + vertexOffset;
                        m_PolyNormalIndices[m_PolygonVertexIndex] = p3 + uvNormalOffset;
                        m_PolyUvwIndices[m_PolygonVertexIndex]    = p3 + uvNormalOffset;
                        m_PolygonVertexIndex++;


                        // The normal comes from the untransformed collection points, before unit
                        // scaling and axis conversion, and is converted only inside
                        // CalculateNormal.
                        CalculateNormal(firstPolyVertexIndex, md.VertexArray[p1], md.VertexArray[p2], md.VertexArray[p3]);

                        m_VerticesPerPoly[m_PolygonIndex] = n;
                        m_PolyMaterialIndices[m_PolygonIndex] = materialIndex;
                        m_PolygonIndex++;
                        CheckMaxPolygons();
                        
                    }
                }
           
        }

        /// <summary>
        /// Facets one NURBS surface, either a drawing entity or a piece from ProcessSurface.
        /// Vertices carry scaled surface parameters as UVWs, triangles get flat normals through
        /// CalculateNormal, and non-triangle faces are reported and skipped.
        /// </summary>
        void ProcessNurbSurface(NurbSurface nurbSurface)
        {
            try
            {
                // Calculate distance tolerance based on extents
                double len = nurbSurface.Bounds.Value.MaxPoint.DistanceTo(nurbSurface.Bounds.Value.MinPoint);

                // Get tesselated faceted version
                MeshFaceterData ctrl = new MeshFaceterData();

                // The maximum edge length is proportional to the surface's bounds diagonal, so
                // large and small surfaces get similar facet counts.
                ctrl.FaceterMeshType = 2;
				ctrl.FaceterMaxEdgeLength = len * m_FaceterMaxEdgeLength;

				// The static faceter on SubDMesh returns plain vertex and face arrays; no database
				// mesh is created.
				MeshDataCollection md = SubDMesh.GetObjectMesh(nurbSurface, ctrl);

                WriteMessage("Processing Nurbs Surface with " + md.VertexArray.Count.ToString() + " vertices");

                int vertexOffset = m_VertexIndex;
                int uvNormalOffset = m_UvNormalIndex;

                // Get material
                int materialIndex = GetMaterialIndex(nurbSurface);


                // The vertex loop stops on abort, and so does the face loop below, so no triangle
                // is written against a vertex that was never appended.
                foreach (Point3d point in md.VertexArray)
                {
                    if (m_AbortLoad)
                    {
                        break;
                    }

                    m_Vertices[m_VertexIndex] = HostManager.ConvertAxis(
                        point.X * HostManager.UnitScale,
                        point.Y * HostManager.UnitScale,
                        point.Z * HostManager.UnitScale);

                   
                    m_Normals[m_UvNormalIndex] = HostManager.ConvertAxis(0, 1, 0);
			
                    double u;
                    double v;
			
                    // Each faceted point is mapped back to surface parameters, which become the
                    // UVW after scaling by NURBS_SCALE_FACTOR.
                    nurbSurface.GetParameterOfPoint( point, out u, out v);
                    Vector3d uv = new Vector3d( u * NURBS_SCALE_FACTOR, v * NURBS_SCALE_FACTOR, 0);   // Note : scale next - wasn't in original code, but 
                                                                                // needed to match results of SubDMesh code, which had scale of 0.08.
                    m_Uvws[m_UvNormalIndex] = new ApiVector( (float) uv.X, (float) uv.Y, 0);

                    m_VertexIndex++;
                    m_UvNormalIndex++;
                }

                    // Four-entry groups of count and three vertex numbers, read as in
                    // ProcessMeshDataCollection.
                    for (int i = 0; i < md.FaceArray.Count / 4; i++)
                    {
                        if (m_AbortLoad)
                        {
                            break;
                        }

                        int n = md.FaceArray[i * 4];
                        int p1 = md.FaceArray[1 + i * 4];
                        int p2 = md.FaceArray[2 + i * 4];
                        int p3 = md.FaceArray[3 + i * 4];

                        if (n != 3)
                        {
                            MessageBox.Show("Error : Non-3 sided polygon found in a surface");
                        }
                        else
                        {
                            int firstPolyVertexIndex = m_PolygonVertexIndex;

                            m_PolyVertexIndices[m_PolygonVertexIndex] = p1 + vertexOffset;
                            m_PolyNormalIndices[m_PolygonVertexIndex] = p1 + uvNormalOffset;
                            m_PolyUvwIndices[m_PolygonVertexIndex]    = p1 + uvNormalOffset;
                            m_PolygonVertexIndex++;

                            m_PolyVertexIndices[m_PolygonVertexIndex] = p2 + vertexOffset;
                            m_PolyNormalIndices[m_PolygonVertexIndex] = p2 + uvNormalOffset;
                            m_PolyUvwIndices[m_PolygonVertexIndex]    = p2 + uvNormalOffset;
                            m_PolygonVertexIndex++;

                            m_PolyVertexIndices[m_PolygonVertexIndex] = p3 + vertexOffset;
                            m_PolyNormalIndices[m_PolygonVertexIndex] = p3 + uvNormalOffset;
                            m_PolyUvwIndices[m_PolygonVertexIndex]    = p3 + uvNormalOffset;
                            m_PolygonVertexIndex++;

                            // Overwrites the up-pointing placeholder normals of the three vertices
                            // with this triangle's flat normal.
                            CalculateNormal(firstPolyVertexIndex, md.VertexArray[p1], md.VertexArray[p2], md.VertexArray[p3]);

                            m_VerticesPerPoly[m_PolygonIndex] = n;
                            m_PolyMaterialIndices[m_PolygonIndex] = materialIndex;
                            m_PolygonIndex++;
                            CheckMaxPolygons();
                        }
                    }
                
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                WriteMessage("Exception processing Nurbs Surface");
            }

        }

        /// <summary>
        /// Called after every polygon is appended. Once the count reaches capacity it warns and
        /// sets the abort flag, which the Process loops check before starting another polygon.
        /// </summary>
        void CheckMaxPolygons()
        {
            // The per-polygon arrays hold exactly m_MaxPolygons entries, so reaching the count
            // means the last slot has just been filled.
            if (m_PolygonIndex >= m_MaxPolygons)
            {
                MessageBox.Show("Scene too large to load.  Polygon limit reached.");
                m_AbortLoad = true;
            }
        }


        /// <summary>
        /// Converts a generic surface into NURBS pieces and processes each one like a NURBS entity,
        /// with the log indented one level deeper.
        /// </summary>
        void ProcessSurface(Surface surface)
        {
            try
            {
                // Convert to Nurbs surfaces
                NurbSurface[] nurbs = surface.ConvertToNurbSurface();
            
                WriteMessage("Processing Surface as " + nurbs.Length.ToString() + " Nurb surfaces");
                // The raised level lasts until ProcessBlock resets m_Level for the next entity.
                m_Level++;

                // Process as  Nurbs surfaces
                foreach (NurbSurface nurbSurface in nurbs)
                {
                    ProcessNurbSurface(nurbSurface);
                    // Each converted piece is disposed right after it is processed.
                    nurbSurface.Dispose();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                WriteMessage("Exception processing Surface");
            }
        }

        void ProcessSection(Section section)
        {
        }

        /// <summary>
        /// Facets a polygon mesh with the same faceter settings as NURBS surfaces and appends the
        /// result. No NURBS surface is passed, so the UVWs are zero.
        /// </summary>
        void ProcessPolygonMesh(PolygonMesh polygonMesh)
        {
            try
            {
                WriteMessage("Processing PolygonMesh as MeshDataCollection");

                int materialIndex = GetMaterialIndex(polygonMesh);

                double len = polygonMesh.Bounds.Value.MaxPoint.DistanceTo(polygonMesh.Bounds.Value.MinPoint);

                MeshFaceterData ctrl = new MeshFaceterData();

                ctrl.FaceterMeshType = 2;
				ctrl.FaceterMaxEdgeLength = len * m_FaceterMaxEdgeLength;

				// The faceter output always has four-entry triangle groups, which is the layout
				// ProcessMeshDataCollection reads.
				MeshDataCollection md = SubDMesh.GetObjectMesh(polygonMesh, ctrl);

                ProcessMeshDataCollection(md, materialIndex);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                WriteMessage("Exception processing PolygonMesh");
            }
        }

        /// <summary>
        /// Regions use the same brep tessellation as solids, with their own log and exception
        /// messages.
        /// </summary>
        void ProcessRegion(Region region)
        {
            try
            {
                WriteMessage("Processing Region " + region.Id.ToString());
                ProcessByBrep(region);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                WriteMessage("Exception processing Region");
            }
        }

        /// <summary>
        /// Bodies use the same brep tessellation as solids, with their own log and exception
        /// messages.
        /// </summary>
        void ProcessBody(Body body)
        {
            try
            {
                WriteMessage("Processing Body " + body.Id.ToString());
                ProcessByBrep(body);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                WriteMessage("Exception processing Body");
            }
        }


    }
    
}
