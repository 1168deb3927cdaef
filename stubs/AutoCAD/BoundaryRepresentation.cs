// Plain stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.BoundaryRepresentation), not AutoCAD: planar faces meshed into triangles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public enum PointContainment
    {
        Inside = 0,
        Outside = 1,
        OnBoundary = 2
    }

    public enum Element2dShape
    {
        AllTriangles = 3
    }

    public class Exception : System.Exception
    {
        public Exception(string errorStatus) : base(errorStatus)
        {
        }
    }

    public class BrepEntity : DisposableWrapper
    {
        internal Brep m_Brep;

        public Brep Brep
        {
            get { return m_Brep; }
        }

        public bool IsNull
        {
            get { return m_Brep == null; }
        }

        // Within 1e-9 of a face: OnBoundary; else, for a solid, Inside when a ray from the point crosses its faces an odd number of times.
        public BrepEntity GetPointContainment(Point3d point, out PointContainment containment)
        {
            Brep brep = m_Brep;
            Vector3d ray = new Vector3d(0.5773, 0.5791, 0.5755);
            int crossings = 0;
            foreach (Face face in brep.Faces)
            {
                double d = face.Normal.DotProduct(point - face.Outline[0]);
                if (Math.Abs(d) < 1e-9 && face.Contains(point))
                {
                    containment = PointContainment.OnBoundary;
                    return face;
                }
                double t = -d / face.Normal.DotProduct(ray);
                if (t > 0 && !double.IsInfinity(t) && face.Contains(point + t * ray))
                {
                    crossings++;
                }
            }
            containment = brep.m_IsSolid && crossings % 2 == 1 ? PointContainment.Inside : PointContainment.Outside;
            return containment == PointContainment.Inside ? new Brep(brep.m_Faces, true) : null;
        }
    }

    public class Brep : BrepEntity
    {
        internal readonly Point3d[][] m_Faces;
        internal readonly bool m_IsSolid;

        public Brep(Entity entity)
        {
            if (entity.m_BrepFaces == null)
            {
                throw new Exception("eNotApplicable");
            }
            m_Faces = entity.m_BrepFaces;
            m_IsSolid = entity.m_BrepIsSolid;
            m_Brep = this;
        }

        internal Brep(Point3d[][] faces, bool isSolid)
        {
            m_Faces = faces;
            m_IsSolid = isSolid;
            m_Brep = this;
        }

        public BrepFaceCollection Faces
        {
            get { return new BrepFaceCollection(this); }
        }
    }

    public class BrepFaceCollection : IEnumerable<Face>
    {
        private readonly Brep m_Brep;

        internal BrepFaceCollection(Brep brep)
        {
            m_Brep = brep;
        }

        public IEnumerator<Face> GetEnumerator()
        {
            return m_Brep.m_Faces.Select(f => new Face(m_Brep, f)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Face : BrepEntity
    {
        internal readonly Point3d[] Outline;
        internal readonly Vector3d Normal;
        internal readonly Plane Plane;

        internal Face(Brep brep, Point3d[] outline)
        {
            m_Brep = brep;
            Outline = outline;
            Normal = PolygonUtil.Newell(outline).GetNormal();
            Plane = new Plane(outline[0], Normal);
        }

        // As in AutoCAD, the face's surface bounded by its loops; its base surface is the face's plane.
        public Geometry.Surface Surface
        {
            get { return new ExternalBoundedSurface(Plane); }
        }

        internal bool Contains(Point3d point)
        {
            return PolygonUtil.InPolygon(Plane.ParameterOf(point), Outline.Select(p => Plane.ParameterOf(p)).ToArray());
        }
    }

    public class MeshEntity : DisposableWrapper
    {
        /// <summary>
        /// Always false in this stub. In AutoCAD this reports whether the mesh entity is bound to
        /// nothing.
        /// </summary>
        public bool IsNull
        {
            get { return false; }
        }
    }

    public class Element : MeshEntity
    {
    }

    public class Element2d : Element
    {
        internal readonly Point3d[] m_Points;
        internal readonly Point2d[] m_Parameters;
        internal readonly Vector3d m_Normal;

        internal Element2d(Point3d[] points, Point2d[] parameters, Vector3d normal)
        {
            m_Points = points;
            m_Parameters = parameters;
            m_Normal = normal;
        }

        public Element2dNodeCollection Nodes
        {
            get { return new Element2dNodeCollection(this); }
        }
    }

    public class Element2dNodeCollection
    {
        private readonly Element2d m_Element;

        internal Element2dNodeCollection(Element2d element)
        {
            m_Element = element;
        }

        public Element2dNodeEnumerator GetEnumerator()
        {
            return new Element2dNodeEnumerator(m_Element);
        }
    }

    // UnmanagedObject holds the current node's parameter point (2 doubles) and surface normal (3 doubles) for acbr20's traverser calls.
    public class Element2dNodeEnumerator : DisposableWrapper
    {
        private readonly Element2d m_Element;
        private readonly IntPtr m_Native = Marshal.AllocHGlobal(5 * sizeof(double));
        private int m_Index = -1;

        internal Element2dNodeEnumerator(Element2d element)
        {
            m_Element = element;
        }

        public override IntPtr UnmanagedObject
        {
            get { return m_Native; }
        }

        public Node Current
        {
            get { return new Node(m_Element.m_Points[m_Index]); }
        }

        public bool MoveNext()
        {
            if (m_Index + 1 >= m_Element.m_Points.Length)
            {
                return false;
            }
            m_Index++;
            Point2d p = m_Element.m_Parameters[m_Index];
            Vector3d n = m_Element.m_Normal;
            Marshal.Copy(new[] { p.X, p.Y, n.X, n.Y, n.Z }, 0, m_Native, 5);
            return true;
        }

        protected override void DeleteUnmanagedObject()
        {
            Marshal.FreeHGlobal(m_Native);
        }
    }

    public class Node : MeshEntity
    {
        internal Node(Point3d point)
        {
            Point = point;
        }

        public Point3d Point { get; private set; }
    }

    public class MeshControl : DisposableWrapper
    {
        public double AngleTolerance { get; set; }
        public double DistanceTolerance { get; set; }
    }

    public class Mesh2dControl : MeshControl
    {
        public Element2dShape ElementShape { get; set; }
    }

    public class Mesh2dFilter : DisposableWrapper
    {
        internal readonly List<Face> m_Faces = new List<Face>();

        // Planar faces are meshed exactly, so the control's tolerances are always met.
        public void Insert(BrepEntity entity, Mesh2dControl control)
        {
            Face face = entity as Face;
            if (face != null)
            {
                m_Faces.Add(face);
            }
            else
            {
                m_Faces.AddRange(entity.Brep.Faces);
            }
        }
    }

    public class Mesh : MeshEntity
    {
    }

    public class Mesh2d : Mesh
    {
        private readonly List<Element2d> m_Elements = new List<Element2d>();

        public Mesh2d(Mesh2dFilter filter)
        {
            foreach (Face face in filter.m_Faces)
            {
                foreach (int[] t in PolygonUtil.Triangulate(face.Outline))
                {
                    Point3d[] points = t.Select(i => face.Outline[i]).ToArray();
                    m_Elements.Add(new Element2d(points, points.Select(p => face.Plane.ParameterOf(p)).ToArray(), face.Normal));
                }
            }
        }

        public Mesh2dElement2dCollection Element2ds
        {
            get { return new Mesh2dElement2dCollection(m_Elements); }
        }
    }

    public class Mesh2dElement2dCollection : IEnumerable<Element2d>
    {
        private readonly List<Element2d> m_Elements;

        internal Mesh2dElement2dCollection(List<Element2d> elements)
        {
            m_Elements = elements;
        }

        public IEnumerator<Element2d> GetEnumerator()
        {
            return m_Elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
