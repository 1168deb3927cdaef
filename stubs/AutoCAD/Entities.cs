// Plain stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices entities), not AutoCAD: each entity holds its own geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Entity : DBObject
    {
        internal ObjectId m_LayerId;
        internal ObjectId m_MaterialId;
        // Planar faces (outer loops, counter-clockwise seen from outside) of entities that have a boundary representation.
        internal Point3d[][] m_BrepFaces;
        internal bool m_BrepIsSolid;

        public Entity()
        {
            Visible = true;
        }

        public bool Visible { get; set; }

        public ObjectId BlockId
        {
            get
            {
                if (m_Owner is BlockTableRecord)
                {
                    return m_Owner.Id;
                }
                Entity owner = m_Owner as Entity;
                return owner == null ? ObjectId.Null : owner.BlockId;
            }
        }

        public string BlockName
        {
            get
            {
                ObjectId id = BlockId;
                return id.IsNull ? "" : ((BlockTableRecord)id.m_Object).Name;
            }
        }

        public ObjectId LayerId
        {
            get { return m_LayerId; }
            set { m_LayerId = value; }
        }

        /// <summary>
        /// Layer is read-only in this stub; AutoCAD's Entity.Layer can also be set by layer name.
        /// </summary>
        public string Layer
        {
            get { return m_LayerId.IsNull ? "" : ((LayerTableRecord)m_LayerId.m_Object).Name; }
        }

        public ObjectId MaterialId
        {
            get { return m_MaterialId; }
            set { m_MaterialId = value; }
        }

        /// <summary>
        /// Material is read-only in this stub; AutoCAD's Entity.Material can also be set by
        /// material name.
        /// </summary>
        public string Material
        {
            get { return m_MaterialId.IsNull ? "" : ((Material)m_MaterialId.m_Object).Name; }
        }

        public Extents3d? Bounds
        {
            get { return Extents3d.Of(ExtentPoints()); }
        }

        public Extents3d GeometricExtents
        {
            get
            {
                Extents3d? e = Bounds;
                if (e == null)
                {
                    throw new Runtime.Exception("eNullExtents");
                }
                return e.Value;
            }
        }

        public Entity GetTransformedCopy(Matrix3d transform)
        {
            Entity copy = (Entity)Detached();
            copy.CopyParts();
            copy.TransformBy(transform);
            return copy;
        }

        public void TransformBy(Matrix3d transform)
        {
            if (m_BrepFaces != null)
            {
                m_BrepFaces = m_BrepFaces.Select(f => Transformed(f, transform)).ToArray();
            }
            TransformGeometry(transform);
        }

        internal virtual void TransformGeometry(Matrix3d transform)
        {
        }

        internal virtual void CopyParts()
        {
        }

        internal virtual IEnumerable<Point3d> ExtentPoints()
        {
            return m_BrepFaces == null ? Enumerable.Empty<Point3d>() : m_BrepFaces.SelectMany(f => f);
        }

        /// <summary>
        /// Only PolygonMesh and NurbSurface override this in the stub, so SubDMesh.GetObjectMesh
        /// throws eNotApplicable for a Solid3d, Body, Region, PlaneSurface or any other entity,
        /// unlike AutoCAD, whose GetObjectMesh also meshes 3D solids and surfaces.
        /// </summary>
        internal virtual void Facet(MeshFaceterData data, List<Point3d> vertices, List<int[]> faces)
        {
            throw new Runtime.Exception("eNotApplicable");
        }

        internal static Point3d[] Transformed(Point3d[] points, Matrix3d transform)
        {
            return Array.ConvertAll(points, p => p.TransformBy(transform));
        }
    }

    public class BlockBegin : Entity
    {
    }

    public class BlockEnd : Entity
    {
    }

    public class SequenceEnd : Entity
    {
    }

    public class Section : Entity
    {
    }

    // A layout's viewport; this one has no sun of its own.
    public class Viewport : Entity
    {
        public ObjectId SunId
        {
            get { return ObjectId.Null; }
        }
    }

    public class BlockReference : Entity
    {
        private Matrix3d m_Transform;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            m_Transform = Matrix3d.Displacement(new Point3d(0, 0, 0).GetVectorTo(position));
        }

        public ObjectId BlockTableRecord { get; private set; }

        public Matrix3d BlockTransform
        {
            get { return m_Transform; }
        }

        internal override void TransformGeometry(Matrix3d transform)
        {
            m_Transform = transform * m_Transform;
        }
    }

    public class Face : Entity
    {
        private Point3d[] m_Points;

        /// <summary>
        /// The four edge-visibility flags are ignored in this stub, unlike AutoCAD's Face, which
        /// stores them per edge.
        /// </summary>
        public Face(Point3d pt0, Point3d pt1, Point3d pt2, Point3d pt3, bool edge1visible, bool edge2visible, bool edge3visible, bool edge4visible)
        {
            m_Points = new[] { pt0, pt1, pt2, pt3 };
        }

        public Point3d GetVertexAt(short index)
        {
            return m_Points[index];
        }

        internal override void TransformGeometry(Matrix3d transform)
        {
            m_Points = Transformed(m_Points, transform);
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return m_Points;
        }
    }

    public class Vertex : Entity
    {
    }

    public class Vertex2d : Vertex
    {
    }

    public class PolyFaceMeshVertex : Vertex
    {
        public PolyFaceMeshVertex(Point3d position)
        {
            Position = position;
        }

        public Point3d Position { get; set; }

        internal override void TransformGeometry(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
        }
    }

    public class FaceRecord : Vertex
    {
        private readonly short[] m_Indices;

        // 1-based indices of the mesh's vertices; 0 where the face has fewer than four.
        public FaceRecord(short vertexIndex1, short vertexIndex2, short vertexIndex3, short vertexIndex4)
        {
            m_Indices = new[] { vertexIndex1, vertexIndex2, vertexIndex3, vertexIndex4 };
        }

        public short GetVertexAt(short faceIndex)
        {
            return m_Indices[faceIndex];
        }
    }

    // Enumerates the ObjectIds of its vertices and face records, in the order they were appended, as AutoCAD does for a mesh
    // in a database; the parts of a copy outside any database (GetTransformedCopy's) have no ids here: ObjectId.Null.
    public class PolyFaceMesh : Entity, IEnumerable
    {
        private List<Vertex> m_Parts = new List<Vertex>();

        public ObjectId AppendVertex(PolyFaceMeshVertex vertex)
        {
            return Append(vertex);
        }

        public ObjectId AppendFaceRecord(FaceRecord faceRecord)
        {
            return Append(faceRecord);
        }

        public IEnumerator GetEnumerator()
        {
            return m_Parts.Select(p => p.Id).ToList().GetEnumerator();
        }

        private ObjectId Append(Vertex part)
        {
            CheckDatabase().Add(part, this);
            part.m_LayerId = m_LayerId;
            part.m_MaterialId = m_MaterialId;
            m_Parts.Add(part);
            return part.Id;
        }

        internal override void CopyParts()
        {
            m_Parts = m_Parts.Select(p => (Vertex)p.Detached()).ToList();
        }

        internal override void TransformGeometry(Matrix3d transform)
        {
            foreach (Vertex part in m_Parts)
            {
                part.TransformBy(transform);
            }
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return m_Parts.OfType<PolyFaceMeshVertex>().Select(v => v.Position);
        }
    }

    public enum PolyMeshType
    {
        SimpleMesh = 0
    }

    public class PolygonMesh : Entity
    {
        private readonly int m_M, m_N;
        private readonly bool m_MClosed, m_NClosed;
        private Point3d[] m_Points;

        // vertices: m rows of n points.
        public PolygonMesh(PolyMeshType type, int m, int n, Point3dCollection vertices, bool isMClosed, bool isNClosed)
        {
            m_M = m;
            m_N = n;
            m_MClosed = isMClosed;
            m_NClosed = isNClosed;
            m_Points = vertices.ToArray();
        }

        internal override void TransformGeometry(Matrix3d transform)
        {
            m_Points = Transformed(m_Points, transform);
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return m_Points;
        }

        internal override void Facet(MeshFaceterData data, List<Point3d> vertices, List<int[]> faces)
        {
            vertices.AddRange(m_Points);
            for (int i = 0; i < (m_MClosed ? m_M : m_M - 1); i++)
            {
                for (int j = 0; j < (m_NClosed ? m_N : m_N - 1); j++)
                {
                    int i1 = (i + 1) % m_M, j1 = (j + 1) % m_N;
                    MeshFaceterData.AddQuad(data, faces, i * m_N + j, i1 * m_N + j, i1 * m_N + j1, i * m_N + j1);
                }
            }
        }
    }

    public struct MeshFaceterData
    {
        public double FaceterMaxEdgeLength { get; set; }
        // 2: triangles only; otherwise quadrilaterals where the surface gives them.
        public int FaceterMeshType { get; set; }

        internal static void AddQuad(MeshFaceterData data, List<int[]> faces, int a, int b, int c, int d)
        {
            if (data.FaceterMeshType == 2)
            {
                faces.Add(new[] { a, b, c });
                faces.Add(new[] { a, c, d });
            }
            else
            {
                faces.Add(new[] { a, b, c, d });
            }
        }
    }

    public struct MeshDataCollection
    {
        internal MeshDataCollection(Point3dCollection vertexArray, Int32Collection faceArray)
        {
            VertexArray = vertexArray;
            FaceArray = faceArray;
        }

        public Point3dCollection VertexArray { get; private set; }
        // Per face: its vertex count, then its vertex indices.
        public Int32Collection FaceArray { get; private set; }
    }

    public class SubDMesh : Entity
    {
        private Point3d[] m_Vertices = new Point3d[0];
        private int[][] m_Faces = new int[0][];
        private int m_SmoothLevel;
        private Tuple<Point3d[], int[][]> m_Subdivided;

        public void SetSubDMesh(Point3dCollection vertexArray, Int32Collection indexArray, int smoothLevel)
        {
            m_Vertices = vertexArray.ToArray();
            List<int[]> faces = new List<int[]>();
            for (int i = 0; i < indexArray.Count; i += indexArray[i] + 1)
            {
                int[] face = new int[indexArray[i]];
                for (int k = 0; k < face.Length; k++)
                {
                    face[k] = indexArray[i + 1 + k];
                }
                faces.Add(face);
            }
            m_Faces = faces.ToArray();
            m_SmoothLevel = smoothLevel;
            m_Subdivided = null;
        }

        public Point3dCollection SubDividedVertices
        {
            get { return new Point3dCollection(Subdivided.Item1); }
        }

        public Int32Collection SubDividedFaceArray
        {
            get
            {
                Int32Collection result = new Int32Collection();
                foreach (int[] face in Subdivided.Item2)
                {
                    result.Add(face.Length);
                    foreach (int i in face)
                    {
                        result.Add(i);
                    }
                }
                return result;
            }
        }

        // One normal per subdivided vertex: the area-weighted mean of its faces' normals.
        public Vector3dCollection SubDividedNormalArray
        {
            get
            {
                Point3d[] v = Subdivided.Item1;
                Vector3d[] sum = new Vector3d[v.Length];
                foreach (int[] face in Subdivided.Item2)
                {
                    Vector3d n = PolygonUtil.Newell(face.Select(i => v[i]).ToArray());
                    foreach (int i in face)
                    {
                        sum[i] = sum[i] + n;
                    }
                }
                Vector3dCollection result = new Vector3dCollection();
                foreach (Vector3d n in sum)
                {
                    result.Add(n.GetNormal());
                }
                return result;
            }
        }

        public static MeshDataCollection GetObjectMesh(DBObject obj, MeshFaceterData faceterData)
        {
            Entity entity = obj as Entity;
            if (entity == null)
            {
                throw new Runtime.Exception("eNotApplicable");
            }
            List<Point3d> vertices = new List<Point3d>();
            List<int[]> faces = new List<int[]>();
            entity.Facet(faceterData, vertices, faces);
            Int32Collection faceArray = new Int32Collection();
            foreach (int[] face in faces)
            {
                faceArray.Add(face.Length);
                foreach (int i in face)
                {
                    faceArray.Add(i);
                }
            }
            return new MeshDataCollection(new Point3dCollection(vertices.ToArray()), faceArray);
        }

        internal override void TransformGeometry(Matrix3d transform)
        {
            m_Vertices = Transformed(m_Vertices, transform);
            m_Subdivided = null;
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return Subdivided.Item1;
        }

        private Tuple<Point3d[], int[][]> Subdivided
        {
            get
            {
                if (m_Subdivided == null)
                {
                    Tuple<Point3d[], int[][]> mesh = Tuple.Create(m_Vertices, m_Faces);
                    for (int level = 0; level < m_SmoothLevel; level++)
                    {
                        mesh = CatmullClark(mesh.Item1, mesh.Item2);
                    }
                    m_Subdivided = mesh;
                }
                return m_Subdivided;
            }
        }

        // One Catmull-Clark step: original vertices first, then one point per face, then one per edge.
        private static Tuple<Point3d[], int[][]> CatmullClark(Point3d[] v, int[][] faces)
        {
            int nv = v.Length, nf = faces.Length;
            Point3d[] facePoints = faces.Select(f => Mean(f.Select(i => v[i]))).ToArray();
            Dictionary<long, List<int>> edgeFaces = new Dictionary<long, List<int>>();
            for (int f = 0; f < nf; f++)
            {
                for (int k = 0; k < faces[f].Length; k++)
                {
                    long key = EdgeKey(faces[f][k], faces[f][(k + 1) % faces[f].Length], nv);
                    if (!edgeFaces.ContainsKey(key))
                    {
                        edgeFaces[key] = new List<int>();
                    }
                    edgeFaces[key].Add(f);
                }
            }
            List<Point3d> points = new List<Point3d>(new Point3d[nv]);
            points.AddRange(facePoints);
            Dictionary<long, int> edgeIndex = new Dictionary<long, int>();
            List<Point3d>[] vertexFaces = Enumerable.Range(0, nv).Select(i => new List<Point3d>()).ToArray();
            List<Point3d>[] vertexEdgeMids = Enumerable.Range(0, nv).Select(i => new List<Point3d>()).ToArray();
            List<Point3d>[] vertexBoundary = Enumerable.Range(0, nv).Select(i => new List<Point3d>()).ToArray();
            foreach (KeyValuePair<long, List<int>> edge in edgeFaces)
            {
                int a = (int)(edge.Key / nv), b = (int)(edge.Key % nv);
                Point3d mid = Mean(new[] { v[a], v[b] });
                bool boundary = edge.Value.Count < 2;
                edgeIndex[edge.Key] = points.Count;
                points.Add(boundary ? mid : Mean(new[] { v[a], v[b] }.Concat(edge.Value.Select(f => facePoints[f]))));
                vertexEdgeMids[a].Add(mid);
                vertexEdgeMids[b].Add(mid);
                if (boundary)
                {
                    vertexBoundary[a].Add(v[b]);
                    vertexBoundary[b].Add(v[a]);
                }
            }
            for (int f = 0; f < nf; f++)
            {
                foreach (int i in faces[f].Distinct())
                {
                    vertexFaces[i].Add(facePoints[f]);
                }
            }
            for (int i = 0; i < nv; i++)
            {
                int n = vertexFaces[i].Count;
                if (vertexBoundary[i].Count > 0)
                {
                    Vector3d s = vertexBoundary[i].Aggregate(new Vector3d(), (acc, p) => acc + (p - new Point3d()));
                    points[i] = new Point3d() + (1.0 / (6 + vertexBoundary[i].Count)) * (s + 6.0 * (v[i] - new Point3d()));
                }
                else if (n > 0)
                {
                    Vector3d f = Mean(vertexFaces[i]) - new Point3d(), r = Mean(vertexEdgeMids[i]) - new Point3d(), p = v[i] - new Point3d();
                    points[i] = new Point3d() + (1.0 / n) * (f + 2.0 * r + (n - 3.0) * p);
                }
                else
                {
                    points[i] = v[i];
                }
            }
            List<int[]> result = new List<int[]>();
            for (int f = 0; f < nf; f++)
            {
                int[] face = faces[f];
                for (int k = 0; k < face.Length; k++)
                {
                    int prev = face[(k + face.Length - 1) % face.Length], cur = face[k], next = face[(k + 1) % face.Length];
                    result.Add(new[] { cur, edgeIndex[EdgeKey(cur, next, nv)], nv + f, edgeIndex[EdgeKey(prev, cur, nv)] });
                }
            }
            return Tuple.Create(points.ToArray(), result.ToArray());
        }

        private static long EdgeKey(int a, int b, int nv)
        {
            return (long)Math.Min(a, b) * nv + Math.Max(a, b);
        }

        private static Point3d Mean(IEnumerable<Point3d> points)
        {
            double x = 0, y = 0, z = 0;
            int n = 0;
            foreach (Point3d p in points)
            {
                x += p.X;
                y += p.Y;
                z += p.Z;
                n++;
            }
            return new Point3d(x / n, y / n, z / n);
        }
    }

    public class Solid3d : Entity
    {
        public Solid3d()
        {
            m_BrepFaces = new Point3d[0][];
            m_BrepIsSolid = true;
        }

        // A box centred at the origin, as AutoCAD makes it.
        public void CreateBox(double xLen, double yLen, double zLen)
        {
            double x = xLen / 2, y = yLen / 2, z = zLen / 2;
            Point3d[] c = new Point3d[8];
            for (int i = 0; i < 8; i++)
            {
                c[i] = new Point3d((i & 1) == 0 ? -x : x, (i & 2) == 0 ? -y : y, (i & 4) == 0 ? -z : z);
            }
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            m_BrepFaces = quads.Select(q => q.Select(i => c[i]).ToArray()).ToArray();
        }
    }

    public class Body : Entity
    {
        public Body()
        {
            m_BrepFaces = new Point3d[0][];
            m_BrepIsSolid = true;
        }
    }

    public class Region : Entity
    {
        private Region(Point3d[] outline)
        {
            m_BrepFaces = new[] { outline };
        }

        // One region per closed planar polyline.
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            DBObjectCollection regions = new DBObjectCollection();
            foreach (DBObject curve in curveSegments)
            {
                Polyline3d polyline = curve as Polyline3d;
                if (polyline == null || !polyline.Closed)
                {
                    throw new Runtime.Exception("eInvalidInput");
                }
                regions.Add(new Region(polyline.m_Points));
            }
            return regions;
        }
    }

    public enum Poly3dType
    {
        SimplePoly = 0
    }

    public class Polyline3d : Entity
    {
        internal Point3d[] m_Points;

        /// <summary>
        /// The type argument is ignored in this stub, unlike AutoCAD's Polyline3d, which keeps it
        /// as the polyline's type.
        /// </summary>
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            m_Points = vertices.ToArray();
            Closed = closed;
        }

        public bool Closed { get; private set; }

        internal override void TransformGeometry(Matrix3d transform)
        {
            m_Points = Transformed(m_Points, transform);
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return m_Points;
        }
    }

    public class DBObjectCollection : Runtime.DisposableWrapper, IEnumerable<DBObject>
    {
        private readonly List<DBObject> m_Items = new List<DBObject>();

        public DBObject this[int index]
        {
            get { return m_Items[index]; }
        }

        public void Add(DBObject value)
        {
            m_Items.Add(value);
        }

        public IEnumerator<DBObject> GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Surface : Entity
    {
        public virtual NurbSurface[] ConvertToNurbSurface()
        {
            throw new Runtime.Exception("eNotApplicable");
        }
    }

    public class PlaneSurface : Surface
    {
        public void CreateFromRegion(Region region)
        {
            m_BrepFaces = region.m_BrepFaces;
        }

        // Exact bilinear patches (the outline itself when it has four corners, else three per triangle of it), on this surface's layer and material.
        public override NurbSurface[] ConvertToNurbSurface()
        {
            List<NurbSurface> result = new List<NurbSurface>();
            foreach (Point3d[] outline in m_BrepFaces)
            {
                if (outline.Length == 4)
                {
                    result.Add(NurbSurface.Bilinear(outline[0], outline[1], outline[2], outline[3]));
                    continue;
                }
                foreach (int[] t in PolygonUtil.Triangulate(outline))
                {
                    Point3d a = outline[t[0]], b = outline[t[1]], c = outline[t[2]];
                    Point3d g = PolygonUtil.Lerp(a, PolygonUtil.Lerp(b, c, 0.5), 2.0 / 3);
                    Point3d ab = PolygonUtil.Lerp(a, b, 0.5), bc = PolygonUtil.Lerp(b, c, 0.5), ca = PolygonUtil.Lerp(c, a, 0.5);
                    result.Add(NurbSurface.Bilinear(a, ab, g, ca));
                    result.Add(NurbSurface.Bilinear(b, bc, g, ab));
                    result.Add(NurbSurface.Bilinear(c, ca, g, bc));
                }
            }
            foreach (NurbSurface nurb in result)
            {
                nurb.m_LayerId = m_LayerId;
                nurb.m_MaterialId = m_MaterialId;
            }
            return result.ToArray();
        }
    }

    public class NurbSurface : Surface
    {
        private Geometry.NurbSurface m_Surface;

        // controlPoints: uNumControlPoints rows of vNumControlPoints points; weights are read when rational.
        public NurbSurface(int uDegree, int vDegree, bool rational, int uNumControlPoints, int vNumControlPoints,
            Point3dCollection controlPoints, DoubleCollection weights, KnotCollection uKnots, KnotCollection vKnots)
        {
            m_Surface = new Geometry.NurbSurface(uDegree, vDegree, uNumControlPoints, vNumControlPoints, controlPoints.ToArray(),
                rational && weights != null ? weights.m_Items.ToArray() : null, uKnots, vKnots);
        }

        internal static NurbSurface Bilinear(Point3d p00, Point3d p10, Point3d p11, Point3d p01)
        {
            return new NurbSurface(1, 1, false, 2, 2, new Point3dCollection(new[] { p00, p01, p10, p11 }), null,
                new KnotCollection(new double[] { 0, 0, 1, 1 }), new KnotCollection(new double[] { 0, 0, 1, 1 }));
        }

        public void GetParameterOfPoint(Point3d point, out double u, out double v)
        {
            Point2d p = m_Surface.ParameterOf(point);
            u = p.X;
            v = p.Y;
        }

        internal override void TransformGeometry(Matrix3d transform)
        {
            m_Surface = m_Surface.TransformBy(transform);
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            List<Point3d> grid = new List<Point3d>();
            Grid(8, 8, grid);
            return grid;
        }

        // A grid whose cells are no longer than FaceterMaxEdgeLength (at most 64 x 64 cells).
        internal override void Facet(MeshFaceterData data, List<Point3d> vertices, List<int[]> faces)
        {
            int nu = Cells(data, (u, t) => m_Surface.Evaluate(u, m_Surface.V0 + (m_Surface.V1 - m_Surface.V0) * t), m_Surface.U0, m_Surface.U1);
            int nv = Cells(data, (v, t) => m_Surface.Evaluate(m_Surface.U0 + (m_Surface.U1 - m_Surface.U0) * t, v), m_Surface.V0, m_Surface.V1);
            Grid(nu, nv, vertices);
            for (int i = 0; i < nu; i++)
            {
                for (int j = 0; j < nv; j++)
                {
                    int a = i * (nv + 1) + j;
                    MeshFaceterData.AddQuad(data, faces, a, a + nv + 1, a + nv + 2, a + 1);
                }
            }
        }

        private void Grid(int nu, int nv, List<Point3d> points)
        {
            for (int i = 0; i <= nu; i++)
            {
                for (int j = 0; j <= nv; j++)
                {
                    points.Add(m_Surface.Evaluate(m_Surface.U0 + (m_Surface.U1 - m_Surface.U0) * i / nu, m_Surface.V0 + (m_Surface.V1 - m_Surface.V0) * j / nv));
                }
            }
        }

        private static int Cells(MeshFaceterData data, Func<double, double, Point3d> curve, double t0, double t1)
        {
            double length = 0;
            foreach (double across in new[] { 0, 0.5, 1 })
            {
                double l = 0;
                for (int k = 0; k < 16; k++)
                {
                    l += curve(t0 + (t1 - t0) * k / 16, across).DistanceTo(curve(t0 + (t1 - t0) * (k + 1) / 16, across));
                }
                length = Math.Max(length, l);
            }
            if (data.FaceterMaxEdgeLength <= 0)
            {
                return 8;
            }
            return Math.Max(1, Math.Min(64, (int)Math.Ceiling(length / data.FaceterMaxEdgeLength)));
        }
    }

    internal static class PolygonUtil
    {
        internal static Point3d Lerp(Point3d a, Point3d b, double t)
        {
            return a + t * (b - a);
        }

        // Newell's normal: its length is twice the polygon's area.
        internal static Vector3d Newell(Point3d[] p)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < p.Length; i++)
            {
                Point3d a = p[i], b = p[(i + 1) % p.Length];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }

        // Ear clipping of a simple planar polygon; the triangles keep its winding.
        internal static List<int[]> Triangulate(Point3d[] polygon)
        {
            Plane plane = new Plane(polygon[0], Newell(polygon));
            Point2d[] p = polygon.Select(q => plane.ParameterOf(q)).ToArray();
            List<int> left = Enumerable.Range(0, p.Length).ToList();
            List<int[]> triangles = new List<int[]>();
            while (left.Count > 3)
            {
                int ear = -1;
                for (int i = 0; i < left.Count && ear < 0; i++)
                {
                    int a = left[(i + left.Count - 1) % left.Count], b = left[i], c = left[(i + 1) % left.Count];
                    if (Cross(p[a], p[b], p[c]) > 0 && !left.Any(k => k != a && k != b && k != c && InTriangle(p[k], p[a], p[b], p[c])))
                    {
                        ear = i;
                        triangles.Add(new[] { a, b, c });
                    }
                }
                if (ear < 0)
                {
                    break;
                }
                left.RemoveAt(ear);
            }
            if (left.Count == 3)
            {
                triangles.Add(left.ToArray());
            }
            return triangles;
        }

        internal static bool InPolygon(Point2d q, Point2d[] p)
        {
            bool inside = false;
            for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
            {
                if ((p[i].Y > q.Y) != (p[j].Y > q.Y) && q.X < (p[j].X - p[i].X) * (q.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        private static double Cross(Point2d a, Point2d b, Point2d c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        private static bool InTriangle(Point2d q, Point2d a, Point2d b, Point2d c)
        {
            return Cross(a, b, q) >= 0 && Cross(b, c, q) >= 0 && Cross(c, a, q) >= 0;
        }
    }
}
