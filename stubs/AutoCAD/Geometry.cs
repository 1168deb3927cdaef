// Plain stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry), not AutoCAD: just enough for the plug-in and its example host.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }
        public double Y { get; private set; }

    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public Point3d Add(Vector3d v)
        {
            return new Point3d(X + v.X, Y + v.Y, Z + v.Z);
        }

        public double DistanceTo(Point3d p)
        {
            return GetVectorTo(p).Length;
        }

        public Vector3d GetVectorTo(Point3d p)
        {
            return new Vector3d(p.X - X, p.Y - Y, p.Z - Z);
        }

        public Point3d TransformBy(Matrix3d m)
        {
            return m.Apply(X, Y, Z, 1);
        }

        public static Point3d operator +(Point3d p, Vector3d v)
        {
            return p.Add(v);
        }

        public static Vector3d operator -(Point3d a, Point3d b)
        {
            return b.GetVectorTo(a);
        }

        public static bool operator ==(Point3d a, Point3d b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Point3d a, Point3d b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Point3d && this == (Point3d)obj;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode() * 7 ^ Z.GetHashCode() * 13;
        }

    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public double Length
        {
            get { return Math.Sqrt(X * X + Y * Y + Z * Z); }
        }

        public static Vector3d YAxis
        {
            get { return new Vector3d(0, 1, 0); }
        }

        public Vector3d MultiplyBy(double f)
        {
            return new Vector3d(X * f, Y * f, Z * f);
        }

        public Vector3d TransformBy(Matrix3d m)
        {
            Point3d p = m.Apply(X, Y, Z, 0);
            return new Vector3d(p.X, p.Y, p.Z);
        }

        public Vector3d GetNormal()
        {
            double l = Length;
            return l == 0 ? this : MultiplyBy(1.0 / l);
        }

        public double DotProduct(Vector3d v)
        {
            return X * v.X + Y * v.Y + Z * v.Z;
        }

        public Vector3d CrossProduct(Vector3d v)
        {
            return new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3d operator *(double f, Vector3d v)
        {
            return v.MultiplyBy(f);
        }

        public static bool operator ==(Vector3d a, Vector3d b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Vector3d a, Vector3d b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3d && this == (Vector3d)obj;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode() * 7 ^ Z.GetHashCode() * 13;
        }

    }

    // Affine 4x4 matrix, row-major, acting on column vectors as in AutoCAD (p' = M * p).
    public struct Matrix3d
    {
        private double[] m_A;

        private Matrix3d(double[] a)
        {
            m_A = a;
        }

        private double[] A
        {
            get { return m_A ?? new double[16]; }
        }

        public static Matrix3d Identity
        {
            get { return new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); }
        }

        public static Matrix3d Displacement(Vector3d v)
        {
            return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        }

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d n = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = n.X, y = n.Y, z = n.Z;
            Matrix3d r = new Matrix3d(new double[] {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
                0, 0, 0, 1 });
            Vector3d o = new Vector3d(center.X, center.Y, center.Z);
            return Displacement(o) * r * Displacement(o.MultiplyBy(-1));
        }

        // The plane's coordinate system to world: its x axis by AutoCAD's arbitrary axis algorithm, its z axis the normal.
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            Vector3d z = normal.GetNormal();
            Vector3d x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1)).CrossProduct(z).GetNormal();
            Vector3d y = z.CrossProduct(x);
            return new Matrix3d(new double[] { x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0, 0, 0, 0, 1 });
        }

        public Matrix3d PostMultiplyBy(Matrix3d rightSide)
        {
            return this * rightSide;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.A, y = b.A, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        internal Point3d Apply(double x, double y, double z, double w)
        {
            double[] a = A;
            return new Point3d(
                a[0] * x + a[1] * y + a[2] * z + a[3] * w,
                a[4] * x + a[5] * y + a[6] * z + a[7] * w,
                a[8] * x + a[9] * y + a[10] * z + a[11] * w);
        }
    }

    public class Point3dCollection : DisposableWrapper, IEnumerable<Point3d>
    {
        private readonly List<Point3d> m_Items = new List<Point3d>();

        public Point3dCollection()
        {
        }

        public Point3dCollection(Point3d[] points)
        {
            m_Items.AddRange(points);
        }

        public int Count
        {
            get { return m_Items.Count; }
        }

        public Point3d this[int index]
        {
            get { return m_Items[index]; }
        }

        public void Add(Point3d value)
        {
            m_Items.Add(value);
        }

        public IEnumerator<Point3d> GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Vector3dCollection : DisposableWrapper
    {
        private readonly List<Vector3d> m_Items = new List<Vector3d>();

        public int Count
        {
            get { return m_Items.Count; }
        }

        public Vector3d this[int index]
        {
            get { return m_Items[index]; }
        }

        public void Add(Vector3d value)
        {
            m_Items.Add(value);
        }
    }

    public class Int32Collection : DisposableWrapper
    {
        private readonly List<int> m_Items = new List<int>();

        public Int32Collection()
        {
        }

        public Int32Collection(int[] values)
        {
            m_Items.AddRange(values);
        }

        public int Count
        {
            get { return m_Items.Count; }
        }

        public int this[int index]
        {
            get { return m_Items[index]; }
        }

        public void Add(int value)
        {
            m_Items.Add(value);
        }
    }

    public class DoubleCollection : DisposableWrapper
    {
        internal readonly List<double> m_Items = new List<double>();

        public DoubleCollection(double[] values)
        {
            m_Items.AddRange(values);
        }
    }

    public class KnotCollection : DisposableWrapper
    {
        internal readonly List<double> m_Items = new List<double>();

        public KnotCollection(double[] values)
        {
            m_Items.AddRange(values);
        }

        public double EndParameter
        {
            get { return m_Items[m_Items.Count - 1]; }
        }
    }

    public class Entity3d : DisposableWrapper
    {
    }

    public class PointOnSurface : Entity3d
    {
        private readonly Surface m_Surface;

        internal PointOnSurface(Surface surface, Point2d parameter)
        {
            m_Surface = surface;
            Parameter = parameter;
        }

        public Point2d Parameter { get; private set; }

        public Vector3d GetNormal(Point2d parameter)
        {
            return m_Surface.NormalAt(parameter);
        }
    }

    public class Surface : Entity3d
    {
        public PointOnSurface GetClosestPointTo(Point3d point)
        {
            return new PointOnSurface(this, ParameterOf(point));
        }

        internal virtual Point2d ParameterOf(Point3d point)
        {
            throw new Runtime.Exception("eNotApplicable");
        }

        internal virtual Vector3d NormalAt(Point2d parameter)
        {
            throw new Runtime.Exception("eNotApplicable");
        }
    }

    public class ExternalBoundedSurface : Surface
    {
        internal ExternalBoundedSurface(Surface baseSurface)
        {
            BaseSurface = baseSurface;
        }

        public Surface BaseSurface { get; private set; }

        internal override Point2d ParameterOf(Point3d point)
        {
            return BaseSurface.ParameterOf(point);
        }

        internal override Vector3d NormalAt(Point2d parameter)
        {
            return BaseSurface.NormalAt(parameter);
        }
    }

    public class PlanarEntity : Surface
    {
    }

    public class Plane : PlanarEntity
    {
        private readonly Point3d m_Origin;
        private readonly Vector3d m_Normal, m_U, m_V;

        public Plane(Point3d origin, Vector3d normal)
        {
            m_Origin = origin;
            m_Normal = normal.GetNormal();
            // AutoCAD's arbitrary axis algorithm
            Vector3d w = Math.Abs(m_Normal.X) < 1.0 / 64 && Math.Abs(m_Normal.Y) < 1.0 / 64 ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1);
            m_U = w.CrossProduct(m_Normal).GetNormal();
            m_V = m_Normal.CrossProduct(m_U);
        }

        internal override Point2d ParameterOf(Point3d point)
        {
            Vector3d d = point - m_Origin;
            return new Point2d(d.DotProduct(m_U), d.DotProduct(m_V));
        }

        internal override Vector3d NormalAt(Point2d parameter)
        {
            return m_Normal;
        }
    }

    /// <summary>
    /// Cone, Cylinder, Sphere and Torus here carry only a radius property that is never set, so it
    /// always reads 0. They override neither ParameterOf nor NormalAt, so GetClosestPointTo on them
    /// throws eNotApplicable. In AutoCAD these return the surface's real radius and closest point.
    /// </summary>
    public class Cone : Surface
    {
        public double BaseRadius { get; }
    }

    public class Cylinder : Surface
    {
        public double Radius { get; }
    }

    public class Sphere : Surface
    {
        public double Radius { get; }
    }

    public class Torus : Surface
    {
        public double MinorRadius { get; }
    }

    public class NurbSurface : Surface
    {
        private readonly int m_UDegree, m_VDegree, m_NumU, m_NumV;
        private readonly Point3d[] m_ControlPoints;
        private readonly double[] m_Weights;

        // Control points row by row: the one at (iu, iv) is controlPoints[iu * numControlPointsInV + iv].
        internal NurbSurface(int uDegree, int vDegree, int numControlPointsInU, int numControlPointsInV,
            Point3d[] controlPoints, double[] weights, KnotCollection uKnots, KnotCollection vKnots)
        {
            m_UDegree = uDegree;
            m_VDegree = vDegree;
            m_NumU = numControlPointsInU;
            m_NumV = numControlPointsInV;
            m_ControlPoints = controlPoints;
            m_Weights = weights != null && weights.Length == controlPoints.Length ? weights : null;
            UKnots = uKnots;
            VKnots = vKnots;
        }

        public KnotCollection UKnots { get; private set; }
        public KnotCollection VKnots { get; private set; }

        internal double U0 { get { return UKnots.m_Items[m_UDegree]; } }
        internal double U1 { get { return UKnots.m_Items[m_NumU]; } }
        internal double V0 { get { return VKnots.m_Items[m_VDegree]; } }
        internal double V1 { get { return VKnots.m_Items[m_NumV]; } }

        internal NurbSurface TransformBy(Matrix3d m)
        {
            return new NurbSurface(m_UDegree, m_VDegree, m_NumU, m_NumV, Array.ConvertAll(m_ControlPoints, p => p.TransformBy(m)), m_Weights, UKnots, VKnots);
        }

        internal Point3d Evaluate(double u, double v)
        {
            int su = Span(UKnots.m_Items, m_NumU, m_UDegree, u), sv = Span(VKnots.m_Items, m_NumV, m_VDegree, v);
            double[] nu = Basis(UKnots.m_Items, su, m_UDegree, u), nv = Basis(VKnots.m_Items, sv, m_VDegree, v);
            double x = 0, y = 0, z = 0, w = 0;
            for (int k = 0; k <= m_UDegree; k++)
            {
                for (int l = 0; l <= m_VDegree; l++)
                {
                    int i = (su - m_UDegree + k) * m_NumV + sv - m_VDegree + l;
                    double b = nu[k] * nv[l] * (m_Weights == null ? 1 : m_Weights[i]);
                    x += b * m_ControlPoints[i].X;
                    y += b * m_ControlPoints[i].Y;
                    z += b * m_ControlPoints[i].Z;
                    w += b;
                }
            }
            return new Point3d(x / w, y / w, z / w);
        }

        internal override Vector3d NormalAt(Point2d p)
        {
            double hu = (U1 - U0) * 1e-4, hv = (V1 - V0) * 1e-4;
            double ua = Math.Max(U0, p.X - hu), ub = Math.Min(U1, p.X + hu);
            double va = Math.Max(V0, p.Y - hv), vb = Math.Min(V1, p.Y + hv);
            Vector3d du = Evaluate(ub, p.Y) - Evaluate(ua, p.Y);
            Vector3d dv = Evaluate(p.X, vb) - Evaluate(p.X, va);
            return du.CrossProduct(dv).GetNormal();
        }

        /// <summary>
        /// The nearest point is only approximated: a 17 × 17 grid of samples, then 40 rounds of
        /// axis steps that halve when no step helps. A point near a second, farther-looking part of
        /// the surface can settle on the wrong one. AutoCAD's GetClosestPointTo solves for the
        /// closest point.
        /// </summary>
        internal override Point2d ParameterOf(Point3d point)
        {
            const int n = 16;
            double bu = U0, bv = V0, best = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                for (int j = 0; j <= n; j++)
                {
                    double u = U0 + (U1 - U0) * i / n, v = V0 + (V1 - V0) * j / n;
                    double d = Evaluate(u, v).DistanceTo(point);
                    if (d < best)
                    {
                        best = d;
                        bu = u;
                        bv = v;
                    }
                }
            }
            double su = (U1 - U0) / n, sv = (V1 - V0) / n;
            for (int step = 0; step < 40; step++)
            {
                bool moved = false;
                for (int k = 0; k < 4; k++)
                {
                    double u = Math.Min(U1, Math.Max(U0, bu + (k == 0 ? su : k == 1 ? -su : 0)));
                    double v = Math.Min(V1, Math.Max(V0, bv + (k == 2 ? sv : k == 3 ? -sv : 0)));
                    double d = Evaluate(u, v).DistanceTo(point);
                    if (d < best)
                    {
                        best = d;
                        bu = u;
                        bv = v;
                        moved = true;
                    }
                }
                if (!moved)
                {
                    su /= 2;
                    sv /= 2;
                }
            }
            return new Point2d(bu, bv);
        }

        private static int Span(List<double> knots, int numControlPoints, int degree, double t)
        {
            int n = numControlPoints - 1;
            if (t >= knots[n + 1])
            {
                return n;
            }
            int span = degree;
            while (span < n && t >= knots[span + 1])
            {
                span++;
            }
            return span;
        }

        private static double[] Basis(List<double> knots, int span, int degree, double t)
        {
            double[] n = new double[degree + 1], left = new double[degree + 1], right = new double[degree + 1];
            n[0] = 1;
            for (int j = 1; j <= degree; j++)
            {
                left[j] = t - knots[span + 1 - j];
                right[j] = knots[span + j] - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    double temp = n[r] / (right[r + 1] + left[j - r]);
                    n[r] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                n[j] = saved;
            }
            return n;
        }
    }
}
