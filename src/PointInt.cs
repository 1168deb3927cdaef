/*
 * Converts a Point3d to integer coordinates and orders such points by X, then Y, then Z.
 */
using System;
using Autodesk.AutoCAD.Geometry;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    internal class PointInt : IComparable<PointInt>
    {
        public static double scaleFactor = 10000.0;

        public Int64 X { get; set; }
        public Int64 Y { get; set; }
        public Int64 Z { get; set; }

        public PointInt(Point3d p)
        {
            // Scaling by scaleFactor then casting truncates toward zero; with UnitScale 1, X
            // 1.23456 gives 12345.
            X = (Int64)(p.X * scaleFactor * HostManager.UnitScale);
            Y = (Int64)(p.Y * scaleFactor * HostManager.UnitScale);
            Z = (Int64)(p.Z * scaleFactor * HostManager.UnitScale);
        }

        public int CompareTo(PointInt a)
        {
            Int64 comparison = X - a.X;
            if (0 == comparison)
            {
                comparison = Y - a.Y;
                if (0 == comparison)
                    comparison = Z - a.Z;
            }
            // Only the sign of the first nonzero difference is returned.
            return Math.Sign(comparison);
        }
    }
}
