/*
 * Builds small drawings, runs OctaneMeshLoader.ExtractSceneGeometry on them through Load, and
 * copies the loader's counters and arrays into a Mesh snapshot by field name through Drawings.Get.
 * The tests then check polygon and vertex counts, index ranges, distinct indices within each
 * polygon, material indices, the conversion to Y-up axes and unit-length normals. Each test starts
 * from its own new document, so every count comes only from the entities that test adds.
 * ThePolygonLimitStopsTheLoad changes the shared UiManager.Configuration and puts the old value
 * back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Cysarel.OctaneRender.AutoCADPlugin.Tests
{
    public class MeshLoaderTests
    {
        // what ExtractSceneGeometry put into its arrays
        private class Mesh
        {
            /// <summary>
            /// These are used counts. The checks read the arrays through Take with these counts
            /// rather than through their Length.
            /// </summary>
            public int Polygons, Vertices, PolygonVertices;
            public ApiVector[] VertexArray, NormalArray;
            public int[] VerticesPerPoly, PolyVertexIndices, PolyNormalIndices, PolyMaterialIndices;
            /// <summary>
            /// Maps a material's or layer's ObjectId to the index that is stored per polygon in
            /// PolyMaterialIndices.
            /// </summary>
            public MaterialLookupInt Materials;
            /// <summary>
            /// Copied from m_AbortLoad, which ThePolygonLimitStopsTheLoad expects to be true once
            /// the polygon limit is reached.
            /// </summary>
            public bool Aborted;
        }

        // loads the drawing; no exception may reach the load's own handler (a message box "Exception in ...")
        private static Mesh Load(Document doc)
        {
            // Assigned inside the UiThread.Run callback and returned afterwards.
            Mesh mesh = null;
            // Baseline for the shared message list, so that only messages added by this load are
            // checked.
            int messages = UiThread.Messages.Count;
            UiThread.Run(() =>
            {
                OctaneMeshLoader loader = new OctaneMeshLoader(doc);
                loader.ExtractSceneGeometry();
                mesh = new Mesh
                {
                    Polygons = Drawings.Get<int>(loader, "m_PolygonIndex"),
                    Vertices = Drawings.Get<int>(loader, "m_VertexIndex"),
                    PolygonVertices = Drawings.Get<int>(loader, "m_PolygonVertexIndex"),
                    VertexArray = loader.m_Vertices,
                    NormalArray = Drawings.Get<ApiVector[]>(loader, "m_Normals"),
                    VerticesPerPoly = Drawings.Get<int[]>(loader, "m_VerticesPerPoly"),
                    PolyVertexIndices = Drawings.Get<int[]>(loader, "m_PolyVertexIndices"),
                    PolyNormalIndices = Drawings.Get<int[]>(loader, "m_PolyNormalIndices"),
                    PolyMaterialIndices = Drawings.Get<int[]>(loader, "m_PolyMaterialIndices"),
                    Materials = Drawings.Get<MaterialLookupInt>(loader, "_materials"),
                    Aborted = loader.m_AbortLoad
                };
            });
            // Skip(messages) ignores whatever earlier tests left in UiThread.Messages.
            Assert.DoesNotContain(UiThread.Messages.Skip(messages), m => m.StartsWith("Exception"));
            return mesh;
        }

        // the unit square as a polyface mesh: a quad, and a triangle whose last edge is invisible (negative vertex index)
        private static void AddPolyFaces(Document doc, ObjectId mesh)
        {
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                // Opened by id because the mesh is already in the drawing when its vertices and
                // faces are appended.
                PolyFaceMesh pfm = (PolyFaceMesh)tr.GetObject(mesh, OpenMode.ForWrite);
                // Vertices are appended in this order, so the face records below refer to them by
                // the 1-based numbers 1 to 4.
                foreach (Point3d p in new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0) }) pfm.AppendVertex(new PolyFaceMeshVertex(p));
                pfm.AppendFaceRecord(new FaceRecord(1, 2, 3, 4));
                // The trailing 0 leaves the fourth slot unused, so this face has three vertices.
                // The expected result is 0, 2, 3 after the conversion to 0-based indices, with the
                // sign dropped.
                pfm.AppendFaceRecord(new FaceRecord(1, 3, -4, 0));
                tr.Commit();
            }
        }

        [Fact]
        public void EachEntityKindFillsTheMeshArrays()
        {
            // Each tuple holds a name, a factory and the expected polygon count, where -1 skips
            // the count check. The box is 6 faces of 2 triangles, giving 12. The 3x3 PolygonMesh
            // grid has points at 0, 0.5 and 1 (i = 5 gives (0.5, 1)), which makes 4 cells of 2
            // triangles, giving 8. The box is shifted by 0.5 so that it spans 0..1 like the other
            // shapes.
            var kinds = new List<Tuple<string, Func<Entity>, int>>
            {
                Tuple.Create("Face", (Func<Entity>)(() => Drawings.Square(0, 0, 1)), 1),
                Tuple.Create("Solid3d", (Func<Entity>)(() => { Solid3d box = new Solid3d(); box.CreateBox(1, 1, 1); box.TransformBy(Matrix3d.Displacement(new Vector3d(0.5, 0.5, 0.5))); return box; }), 12),
                Tuple.Create("PolygonMesh", (Func<Entity>)(() => new PolygonMesh(PolyMeshType.SimpleMesh, 3, 3, new Point3dCollection(Enumerable.Range(0, 9).Select(i => new Point3d(i / 3 * 0.5, i % 3 * 0.5, 0)).ToArray()), false, false)), 8),
                Tuple.Create("PolyFaceMesh", (Func<Entity>)(() => new PolyFaceMesh()), 2),
                Tuple.Create("SubDMesh", (Func<Entity>)(() => { SubDMesh m = new SubDMesh(); m.SetSubDMesh(new Point3dCollection(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0) }), new Int32Collection(new[] { 4, 0, 1, 2, 3 }), 0); return m; }), -1),
                Tuple.Create("Region", (Func<Entity>)(() => Region.CreateFromCurves(new DBObjectCollection { new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0) }), true) })[0] as Entity), -1),
            };
            foreach (var kind in kinds)
            {
                Document doc = Drawings.New();
                ObjectId material = Drawings.Material(doc, "Steel", new EntityColor(100, 100, 100));
                Entity entity = kind.Item2();
                ObjectId id = Drawings.Add(doc, entity, material: material);
                // The polyface mesh is added empty and gets its vertices and faces only after
                // Drawings.Add returns its id.
                if (entity is PolyFaceMesh) AddPolyFaces(doc, id);

                Mesh mesh = Load(doc);

                // Only kinds with a known count, meaning 0 or more, are compared exactly. Every
                // kind must still produce at least one polygon.
                if (kind.Item3 >= 0) Assert.True(kind.Item3 == mesh.Polygons, kind.Item1 + ": " + mesh.Polygons + " polygons");
                Assert.True(mesh.Polygons > 0, kind.Item1);
                // The per-polygon vertex counts must add up to the total. For the polyface mesh, 4
                // + 3 = 7.
                Assert.Equal(mesh.PolygonVertices, mesh.VerticesPerPoly.Take(mesh.Polygons).Sum());
                Assert.All(mesh.PolyVertexIndices.Take(mesh.PolygonVertices), i => Assert.InRange(i, 0, mesh.Vertices - 1));
                // Every polygon must carry the index of the material that the entity was given.
                Assert.All(mesh.PolyMaterialIndices.Take(mesh.Polygons), m => Assert.Equal(mesh.Materials[material], m));
                // Running start offset into PolyVertexIndices. Each polygon's slice must have
                // count distinct indices, so no vertex repeats within a polygon.
                int first = 0;
                foreach (int count in mesh.VerticesPerPoly.Take(mesh.Polygons))
                {
                    Assert.Equal(count, mesh.PolyVertexIndices.Skip(first).Take(count).Distinct().Count());
                    first += count;
                }
                // the unit square or cube, converted to Octane's Y-up axes: x, z -> y, y -> -z
                foreach (ApiVector v in mesh.VertexArray.Take(mesh.Vertices))
                {
                    Assert.InRange(v.x, -0.001f, 1.001f);
                    Assert.InRange(v.y, -0.001f, 1.001f);
                    // Because y maps to -z, the unit square's y range 0..1 becomes z in -1..0.
                    Assert.InRange(v.z, -1.001f, 0.001f);
                }
                // Normals are checked for every kind except the polyface mesh. Each index must
                // point to a vector of length 1 within ±0.01.
                if (!(entity is PolyFaceMesh))
                {
                    foreach (int n in mesh.PolyNormalIndices.Take(mesh.PolygonVertices))
                    {
                        ApiVector normal = mesh.NormalArray[n];
                        Assert.InRange(Math.Sqrt(normal.x * normal.x + normal.y * normal.y + normal.z * normal.z), 0.99, 1.01);
                    }
                }
                if (entity is PolyFaceMesh)
                {
                    // the triangle's vertices: 1, 3 and 4 (given as -4)
                    Assert.Equal(new[] { 4, 3 }, mesh.VerticesPerPoly.Take(2));
                    // Quad 1,2,3,4 becomes 0,1,2,3, and triangle 1,3,-4 becomes 0,2,3.
                    Assert.Equal(new[] { 0, 1, 2, 3, 0, 2, 3 }, mesh.PolyVertexIndices.Take(7));
                }
                if (entity is Face)
                {
                    // The face's +Z normal becomes +Y. The expected third vertex (1, 0, -1) is (1,
                    // 1, 0) after x stays x, z becomes y and y becomes -z.
                    Assert.Equal(new[] { 0f, 1f, 0f }, new[] { mesh.NormalArray[0].x, mesh.NormalArray[0].y, mesh.NormalArray[0].z });
                    Assert.Equal(new[] { 1f, 0f, -1f }, new[] { mesh.VertexArray[2].x, mesh.VertexArray[2].y, mesh.VertexArray[2].z });
                }
            }
        }

        [Fact]
        public void BlockReferencesApplyTheirTransform()
        {
            Document doc = Drawings.New();
            // a reference to an empty block first: it adds nothing and the load goes on
            Drawings.Add(doc, new BlockReference(new Point3d(0, 0, 0), Drawings.Block(doc, "Empty")));
            ObjectId block = Drawings.Block(doc, "Tile");
            Drawings.Add(doc, Drawings.Square(0, 0, 1), block: block);
            // Tile holds the square (1 polygon) and the polyface mesh (2), so the reference yields
            // the 3 polygons expected below.
            AddPolyFaces(doc, Drawings.Add(doc, new PolyFaceMesh(), block: block));
            Drawings.Add(doc, new BlockReference(new Point3d(10, 20, 0), block));

            Mesh mesh = Load(doc);

            Assert.Equal(3, mesh.Polygons);
            // The insertion point (10, 20, 0) moves x to 10..11 and y to 20..21, and that y range
            // becomes z in -21..-20.
            Assert.All(mesh.VertexArray.Take(mesh.Vertices), v => Assert.InRange(v.x, 10f, 11f));
            Assert.All(mesh.VertexArray.Take(mesh.Vertices), v => Assert.InRange(v.z, -21f, -20f));
        }

        [Fact]
        public void HiddenEntitiesAreSkipped()
        {
            Document doc = Drawings.New();
            Drawings.Add(doc, Drawings.Square(0, 0, 1), Drawings.Layer(doc, "Off", off: true));
            Drawings.Add(doc, Drawings.Square(2, 0, 1), Drawings.Layer(doc, "Frozen", frozen: true));
            Face invisible = Drawings.Square(4, 0, 1);
            invisible.Visible = false;
            Drawings.Add(doc, invisible);
            Drawings.Add(doc, Drawings.Square(6, 0, 1));

            Mesh mesh = Load(doc);

            // Of the four squares, only the one at x = 6 is kept: the others sit on an off layer,
            // on a frozen layer, or are not visible.
            Assert.Equal(1, mesh.Polygons);
            Assert.Equal(6f, mesh.VertexArray[0].x);
        }

        [Fact]
        public void ByLayerEntitiesGetTheirLayersMaterial()
        {
            Document doc = Drawings.New();
            ObjectId layer = Drawings.Layer(doc, "Glass");
            ObjectId material = Drawings.Material(doc, "Steel", new EntityColor(100, 100, 100));
            // The first square has both a layer and a material, and the material must win. The
            // second has only the layer, so its polygon takes the layer's entry in Materials.
            Drawings.Add(doc, Drawings.Square(0, 0, 1), layer, material);
            Drawings.Add(doc, Drawings.Square(2, 0, 1), layer);

            Mesh mesh = Load(doc);

            Assert.Equal(mesh.Materials[material], mesh.PolyMaterialIndices[0]);
            Assert.Equal(mesh.Materials[layer], mesh.PolyMaterialIndices[1]);
            Assert.NotEqual(mesh.PolyMaterialIndices[0], mesh.PolyMaterialIndices[1]);
        }

        [Fact]
        public void ThePolygonLimitStopsTheLoad()
        {
            Document doc = Drawings.New();
            // Four squares against a limit of 2, so the load stops after two polygons.
            for (int i = 0; i < 4; i++) Drawings.Add(doc, Drawings.Square(i * 2, 0, 1));
            long limit = UiManager.Configuration.MaximumPolygons;
            UiManager.Configuration.MaximumPolygons = 2;
            // Cleared so that Contains below only sees messages from this load.
            UiThread.Messages.Clear();
            try
            {
                Mesh mesh = Load(doc);

                Assert.True(mesh.Aborted);
                Assert.Equal(2, mesh.Polygons);
                Assert.Contains("Scene too large to load.  Polygon limit reached.", UiThread.Messages);
            }
            finally
            {
                // Restores the shared configuration even when an assertion fails.
                UiManager.Configuration.MaximumPolygons = limit;
            }
        }
    }
}
