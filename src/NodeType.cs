/*
 * Two node type ids with explicit values; NT_MAT_DIFFUSE equals its row index 17 in
 * ApiNodeTypesStr.
 */
using System;

namespace Cysarel.OctaneRender
{
    public enum NodeType
    {
        NT_NODE_TRANSFORM = 3,
        NT_MAT_DIFFUSE = 17
    }
}
