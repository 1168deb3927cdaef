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
        private static class AcBrLoopVertexTraverser
        {
            [DllImport("acbr20.dbx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.ThisCall, EntryPoint = "?getParamPoint@AcBrElement2dNodeTraverser@@QEBA?AW4ErrorStatus@AcBr@@AEAVAcGePoint2d@@@Z")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            public static extern int getParamPoint(IntPtr e2d, ref AcGePoint2d point);

            [DllImport("acbr20.dbx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.ThisCall, EntryPoint = "?getSurfaceNormal@AcBrElement2dNodeTraverser@@QEBA?AW4ErrorStatus@AcBr@@AEAVAcGeVector3d@@@Z")]
            public static extern int getSurfaceNormal(IntPtr e2d, ref AcGePoint3d point);
        };

        public struct AcGePoint2d
        {
            public double x;
            public double y;
        }

        public struct AcGePoint3d
        {
            public double x;
            public double y;
            public double z;
        }

        public static Point2d GetParamPoint(this Autodesk.AutoCAD.BoundaryRepresentation.Element2dNodeEnumerator e2d) 
        {
            AcGePoint2d point = new AcGePoint2d();
            AcBrLoopVertexTraverser.getParamPoint(e2d.UnmanagedObject, ref point);
            return new Point2d(point.x, point.y);
        }

        public static Point3d GetSurfaceNormal(this Autodesk.AutoCAD.BoundaryRepresentation.Element2dNodeEnumerator e2d) 
        {
            AcGePoint3d point = new AcGePoint3d();
            AcBrLoopVertexTraverser.getSurfaceNormal(e2d.UnmanagedObject, ref point );
            return new Point3d(point.x, point.y, point.z);

        }
    }
}
