/*
 * Gives each distinct integer point a sequential index, and returns the existing index when an
 * equal point is added again.
 */
using System.Collections.Generic;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    internal class VertexLookupInt : Dictionary<PointInt, int>
    {
        public VertexLookupInt() : base(new VertexIntEqualityComparer()) { }

        public int AddVertex(PointInt vertex)
        {
            if (ContainsKey(vertex))
                return this[vertex];

            // A new point gets the current count, so indices follow first-seen order: adding A, B,
            // A returns 0, 1, 0.
            return this[vertex] = this.Count;
        }

        class VertexIntEqualityComparer : IEqualityComparer<PointInt>
        {
            public bool Equals(PointInt p, PointInt q)
            {
                return p.X == q.X && p.Y == q.Y && p.Z == q.Z;
            }
            public int GetHashCode(PointInt p)
            {
                return (p.X * 31 + p.Y * 17 + p.Z).GetHashCode();
            }
        }
    }
}
