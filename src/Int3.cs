/*
 * Holds three ints in sequential layout, passed by value to SetInt3Param and by ref to
 * GetInt3Param.
 */
using System;
using System.Runtime.InteropServices;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Int3
    {
        public int x;
        public int y;
        public int z;

        public Int3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
