// Example host that does AutoCAD's part for the plug-in, not AutoCAD: the drawing it opens with, one entity of each kind the plug-in reads.
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Color = Autodesk.AutoCAD.Colors.Color;
using NurbSurface = Autodesk.AutoCAD.DatabaseServices.NurbSurface;

namespace AutoCADHost
{
    /// <summary>
    /// Build fills an open document inside a single transaction. Each new database object is first
    /// added to its owner (a table, dictionary, block or mesh) and then registered with
    /// AddNewlyCreatedDBObject, and every creation below keeps that order.
    /// </summary>
    static class SampleDrawing
    {
        // A 3D perspective view looking at the model from VPOINT 1,-1,1.
        public static void SetPerspectiveView(Document doc)
        {
            // GetCurrentView hands back a view record to edit; the screen doesn't change until
            // that edited record is passed to SetCurrentView on the last line.
            ViewTableRecord view = doc.Editor.GetCurrentView();
            // Target (0,0,1) is the centre of the 2 x 2 x 2 box that Build lifts to stand on z =
            // 0.
            view.Target = new Point3d(0, 0, 1);
            // 14·(1,-1,1) keeps the VPOINT direction; the vector is 14·√3 ≈ 24.2 long.
            view.ViewDirection = new Vector3d(14, -14, 14);
            view.PerspectiveEnabled = true;
            doc.Editor.SetCurrentView(view);
        }

        /// <summary>
        /// Units and view are set outside the transaction, directly on the database and through the
        /// editor. If anything throws before Commit, disposing the transaction rolls back every
        /// object created in it.
        /// </summary>
        public static void Build(Document doc)
        {
            Database db = doc.Database;
            db.Insunits = UnitsValue.Meters;
            SetPerspectiveView(doc);
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                // Walls stays on and carries every model-space entity except one. Hidden is
                // created switched off, and only the small box near the end goes on it, so that
                // box is in the drawing but not displayed.
                ObjectId walls = AddLayer(tr, layers, "Walls", Color.FromRgb(190, 170, 130), false);
                ObjectId hidden = AddLayer(tr, layers, "Hidden", Color.FromRgb(80, 80, 220), true);

                DBDictionary materials = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
                Material redPlastic = new Material();
                redPlastic.Name = "Red Plastic";
                // Override with factor 1.0 makes red (200,30,30) the material's own diffuse
                // colour; the empty MaterialMap adds no texture.
                redPlastic.Diffuse = new MaterialDiffuseComponent(new MaterialColor(Method.Override, 1.0, new EntityColor(200, 30, 30)), new MaterialMap());
                // The specular part inherits its colour instead, and the last argument, 0.8, is
                // the gloss.
                redPlastic.Specular = new MaterialSpecularComponent(new MaterialColor(Method.Inherit, 1.0, new EntityColor(255, 255, 255)), new MaterialMap(), 0.8);
                // SetAt files the material under its name and puts it in the database; only after
                // that can the transaction take it as a new object.
                ObjectId red = materials.SetAt(redPlastic.Name, redPlastic);
                tr.AddNewlyCreatedDBObject(redPlastic, true);
                Material brickMaterial = new Material();
                brickMaterial.Name = "Brick";
                ImageFileTexture texture = new ImageFileTexture();
                texture.SourceFileName = BrickImage();
                // The diffuse map reads the PNG written by BrickImage; its inherited colour
                // (170,80,50) matches the brick pixels painted there.
                brickMaterial.Diffuse = new MaterialDiffuseComponent(new MaterialColor(Method.Inherit, 1.0, new EntityColor(170, 80, 50)), new MaterialMap(Source.File, texture, 1.0, new Mapper()));
                ObjectId brick = materials.SetAt(brickMaterial.Name, brickMaterial);
                tr.AddNewlyCreatedDBObject(brickMaterial, true);

                BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                Solid3d box = new Solid3d();
                // CreateBox centres the solid on the origin, so it spans -1..1 on each axis; the
                // displacement of 1 in z stands it on the floor face at z = 0.
                box.CreateBox(2, 2, 2);
                box.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, 1)));
                Append(tr, ms, box, walls, red);

                // This is a 16 x 16 floor at z = 0 from (-8,-8) to (8,8), with all four edges
                // visible and no material of its own.
                Append(tr, ms, new Face(P(-8, -8, 0), P(8, -8, 0), P(8, 8, 0), P(-8, 8, 0), true, true, true, true), walls, ObjectId.Null);

                PolyFaceMesh pyramid = new PolyFaceMesh();
                // The mesh is appended to model space before any vertex or face record, because
                // those can only be added to a mesh that is already in the database.
                Append(tr, ms, pyramid, walls, ObjectId.Null);
                // Points 1 to 4 are the 2 x 2 base from (3,-4) to (5,-2) on z = 0, and point 5 is
                // the apex (4,-3,2) above its centre.
                foreach (Point3d p in new[] { P(3, -4, 0), P(5, -4, 0), P(5, -2, 0), P(3, -2, 0), P(4, -3, 2) })
                {
                    PolyFaceMeshVertex vertex = new PolyFaceMeshVertex(p);
                    pyramid.AppendVertex(vertex);
                    tr.AddNewlyCreatedDBObject(vertex, true);
                }
                // Face records count vertices from 1 in append order, and a 0 in the fourth slot
                // makes a triangle. The base 1,4,3,2 runs clockwise seen from above, and each side
                // pairs one base edge with apex 5.
                foreach (short[] f in new[] { new short[] { 1, 4, 3, 2 }, new short[] { 1, 2, 5, 0 }, new short[] { 2, 3, 5, 0 }, new short[] { 3, 4, 5, 0 }, new short[] { 4, 1, 5, 0 } })
                {
                    FaceRecord record = new FaceRecord(f[0], f[1], f[2], f[3]);
                    pyramid.AppendFaceRecord(record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }

                SubDMesh ball = new SubDMesh();
                Point3dCollection cage = new Point3dCollection();
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose x, y and z, giving the corners of a cube 1.6 on
                    // a side; for example, i = 5 (binary 101) is (-3.2,-4.8,1.8).
                    cage.Add(P((i & 1) == 0 ? -4.8 : -3.2, (i & 2) == 0 ? -4.8 : -3.2, (i & 4) == 0 ? 0.2 : 1.8));
                }
                // Each face is its vertex count 4 followed by four corner indices, so six faces
                // take 30 numbers. 0,2,3,1 is the bottom at z = 0.2, 4,5,7,6 is the top, and the
                // rest are sides. The final 2 is the smoothing level that rounds the cage.
                ball.SetSubDMesh(cage, new Int32Collection(new[] { 4, 0, 2, 3, 1, 4, 4, 5, 7, 6, 4, 0, 1, 5, 4, 4, 2, 6, 7, 3, 4, 0, 4, 6, 2, 4, 1, 3, 7, 5 }), 2);
                Append(tr, ms, ball, walls, brick);

                Point3dCollection grid = new Point3dCollection();
                for (int i = 0; i < 6; i++)
                {
                    for (int j = 0; j < 6; j++)
                    {
                        // i walks x and j walks y from 2 to 6 in steps of 0.8, and z = 0.3 +
                        // 0.3·sin(i + j) waves between 0 and 0.6; for example, i = 1, j = 0 gives
                        // (2.8, 2, ≈0.552).
                        grid.Add(P(2 + i * 0.8, 2 + j * 0.8, 0.3 + 0.3 * Math.Sin(i + j)));
                    }
                }
                // The 36 points fill exactly 6 x 6 vertices, added with j changing fastest; the
                // mesh is open in both directions.
                Append(tr, ms, new PolygonMesh(PolyMeshType.SimpleMesh, 6, 6, grid, false, false), walls, red);

                Point3dCollection net = new Point3dCollection();
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        // A 4 x 4 control net covers x -6..-3 and y 2..5 at z = 1; the four inner
                        // points, where i and j are both 1 or 2, rise to 2.5 and bulge the patch
                        // upward.
                        net.Add(P(-6 + i, 2 + j, 1 + ((i == 1 || i == 2) && (j == 1 || j == 2) ? 1.5 : 0)));
                    }
                }
                // Cubic in each direction with 4 control points needs 4 + 3 + 1 = 8 knots. Four 0s
                // and four 1s clamp the surface to the net's corner points, and the same
                // collection serves both u and v.
                KnotCollection knots = new KnotCollection(new double[] { 0, 0, 0, 0, 1, 1, 1, 1 });
                Append(tr, ms, new NurbSurface(3, 3, false, 4, 4, net, null, knots, knots), walls, brick);

                DBObjectCollection outline = new DBObjectCollection();
                // A closed L-shaped outline of six corners, 3 by 3 overall with an area of 3 + 2 =
                // 5, lies at z = 0.01, just above the floor face.
                outline.Add(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(new[] { P(-2, -6, 0.01), P(1, -6, 0.01), P(1, -5, 0.01), P(-1, -5, 0.01), P(-1, -3, 0.01), P(-2, -3, 0.01) }), true));
                // CreateFromCurves returns a collection; this one closed loop yields a single
                // region, taken at [0]. The polyline itself never enters the database.
                Region region = (Region)Region.CreateFromCurves(outline)[0];
                Append(tr, ms, region, walls, red);

                DBObjectCollection square = new DBObjectCollection();
                // Four corners in the plane x = 6 make a 3 x 3 vertical square from y -6 to -3 and
                // z 0 to 3.
                square.Add(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(new[] { P(6, -6, 0), P(6, -3, 0), P(6, -3, 3), P(6, -6, 3) }), true));
                PlaneSurface wall = new PlaneSurface();
                // The region built here only seeds the surface and is not added to the drawing.
                wall.CreateFromRegion((Region)Region.CreateFromCurves(square)[0]);
                Append(tr, ms, wall, walls, brick);

                BlockTableRecord column = new BlockTableRecord();
                column.Name = "Column";
                // The block record goes into the block table before the shaft is appended to it,
                // the same owner-first order used for the pyramid mesh.
                ObjectId columnId = blocks.Add(column);
                tr.AddNewlyCreatedDBObject(column, true);
                Solid3d shaft = new Solid3d();
                shaft.CreateBox(0.4, 0.4, 3);
                // This is a 0.4 x 0.4 x 3 box centred on the origin, raised 1.5 so its base sits
                // at the block's origin.
                shaft.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, 1.5)));
                column.AppendEntity(shaft);
                tr.AddNewlyCreatedDBObject(shaft, true);
                Append(tr, ms, new BlockReference(P(-6, -6, 0), columnId), walls, ObjectId.Null);
                BlockReference tilted = new BlockReference(P(-6, 7, 0), columnId);
                // Rotating π/8 (22.5°) about the x axis through the insertion point keeps the
                // column's foot in place. Its top, 3 units up, leans about 3·sin 22.5° ≈ 1.15
                // toward -y.
                tilted.TransformBy(Matrix3d.Rotation(Math.PI / 8, new Vector3d(1, 0, 0), P(-6, 7, 0)));
                Append(tr, ms, tilted, walls, ObjectId.Null);

                Solid3d hiddenBox = new Solid3d();
                hiddenBox.CreateBox(1, 1, 1);
                // The box ends up as a unit cube centred at (0,5,0.5), resting on z = 0.
                hiddenBox.TransformBy(Matrix3d.Displacement(new Vector3d(0, 5, 0.5)));
                Append(tr, ms, hiddenBox, hidden, ObjectId.Null);

                ViewTable views = (ViewTable)tr.GetObject(db.ViewTableId, OpenMode.ForWrite);
                // It uses the same target and direction as SetPerspectiveView, stored under the
                // name Perspective so the view can be restored by name.
                ViewTableRecord named = new ViewTableRecord { Name = "Perspective", Target = P(0, 0, 1), ViewDirection = new Vector3d(14, -14, 14), PerspectiveEnabled = true };
                views.Add(named);
                tr.AddNewlyCreatedDBObject(named, true);

                // The sun belongs to the editor's active viewport record, which is opened for
                // write so it can take the sun.
                ViewportTableRecord viewport = (ViewportTableRecord)tr.GetObject(doc.Editor.ActiveViewportId, OpenMode.ForWrite);
                Sun sun = new Sun();
                sun.IsOn = true;
                sun.SunDirection = new Vector3d(-0.4, -0.6, 0.7);
                viewport.SetSun(sun);
                tr.AddNewlyCreatedDBObject(sun, true);
                tr.Commit();
            }
        }

        private static Point3d P(double x, double y, double z)
        {
            return new Point3d(x, y, z);
        }

        /// <summary>
        /// The layer table must already be open for write; the returned ObjectId is what entities
        /// take as LayerId.
        /// </summary>
        private static ObjectId AddLayer(Transaction tr, LayerTable layers, string name, Color color, bool off)
        {
            LayerTableRecord layer = new LayerTableRecord();
            layer.Name = name;
            layer.Color = color;
            layer.IsOff = off;
            ObjectId id = layers.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return id;
        }

        // Material ObjectId.Null leaves the entity's material ByLayer.
        private static void Append(Transaction tr, BlockTableRecord space, Entity entity, ObjectId layer, ObjectId material)
        {
            // Layer and material are set while the entity is still outside the database; only then
            // is it appended and registered.
            entity.LayerId = layer;
            entity.MaterialId = material;
            space.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
        }

        // A small brick pattern in the temp folder for the "Brick" material's image map.
        private static string BrickImage()
        {
            // The file name is fixed in the user's temp folder, so every call rewrites the same
            // file.
            string path = Path.Combine(Path.GetTempPath(), "autocad-standin-brick.png");
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(16, 16))
            {
                for (int x = 0; x < 16; x++)
                {
                    for (int y = 0; y < 16; y++)
                    {
                        // Rows 7 and 15 are horizontal mortar. The vertical joint is at x = 15 in
                        // the upper course and, shifted by 8, at x = 7 in the lower one, so the
                        // bricks are staggered: (7,10) is mortar, while (7,3) is brick.
                        bool mortar = y % 8 == 7 || (x + (y / 8) * 8) % 16 == 15;
                        bitmap.SetPixel(x, y, mortar ? System.Drawing.Color.Gainsboro : System.Drawing.Color.FromArgb(170, 80, 50));
                    }
                }
                // The bitmap is saved before the using block disposes it, so the returned path
                // points at a finished file.
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }
    }
}
