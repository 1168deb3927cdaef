/*
 * Adds extension methods to the BRep 2D element node enumerator that read a node's parameter-space
 * point and surface normal. They call member functions of the native traverser directly through
 * P/Invoke and copy the filled structs into AutoCAD geometry types.
 */
using System;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Windows;

using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;

using System.Runtime.InteropServices;


namespace Cysarel.OctaneRender.AutoCADPlugin
{
    static class BrepExtension
    {
        private static class AcBrElement2dNodeTraverser
        {
            /// <summary>
            /// Bound by exported C++ entry names with the thiscall convention, so the first
            /// argument is the native object the member runs on.
            /// </summary>
            [DllImport("acbr20.dbx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.ThisCall, EntryPoint = "?getParamPoint@AcBrElement2dNodeTraverser@@QEBA?AW4ErrorStatus@AcBr@@AEAVAcGePoint2d@@@Z")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            public static extern int getParamPoint(IntPtr e2d, ref AcGePoint2d point);

            [DllImport("acbr20.dbx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.ThisCall, EntryPoint = "?getSurfaceNormal@AcBrElement2dNodeTraverser@@QEBA?AW4ErrorStatus@AcBr@@AEAVAcGeVector3d@@@Z")]
            public static extern int getSurfaceNormal(IntPtr e2d, ref AcGeVector3d normal);
        };

        /// <summary>
        /// Sequential layout of two doubles matching the native point that the call fills through
        /// the ref argument.
        /// </summary>
        public struct AcGePoint2d
        {
            public double x;
            public double y;
        }

        public struct AcGeVector3d
        {
            public double x;
            public double y;
            public double z;
        }

        /// <summary>
        /// Passes the enumerator's native pointer as the receiver; the fields the call writes into
        /// the zero-initialized struct become the Point2d.
        /// </summary>
        public static Point2d GetParamPoint(this Autodesk.AutoCAD.BoundaryRepresentation.Element2dNodeEnumerator e2d) 
        {
            AcGePoint2d point = new AcGePoint2d();
            AcBrElement2dNodeTraverser.getParamPoint(e2d.UnmanagedObject, ref point);
            return new Point2d(point.x, point.y);
        }

        /// <summary>
        /// Same pattern as GetParamPoint, with the three components copied into a Point3d.
        /// </summary>
        public static Point3d GetSurfaceNormal(this Autodesk.AutoCAD.BoundaryRepresentation.Element2dNodeEnumerator e2d) 
        {
            AcGeVector3d normal = new AcGeVector3d();
            AcBrElement2dNodeTraverser.getSurfaceNormal(e2d.UnmanagedObject, ref normal );
            return new Point3d(normal.x, normal.y, normal.z);

        }
    }
}
