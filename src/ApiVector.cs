/*
 * Holds three floats in sequential layout, so an array of them can go by ref to SetVertices,
 * SetNormals and SetUvws as packed x, y, z triples.
 */
using System;
using System.Runtime.InteropServices;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ApiVector
    {
        public float x;
        public float y;
        public float z;

        public ApiVector(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
