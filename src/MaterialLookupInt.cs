/*
 * Maps each distinct material ObjectId to a sequential integer index.
 */
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    public class MaterialLookupInt : Dictionary<ObjectId, int>
    {
        public MaterialLookupInt() : base(new MaterialIntEqualityComparer()) { }

        public int AddMaterial(ObjectId material)
        {
            if (ContainsKey(material))
                return this[material];

            // Count is read before the new entry is stored, so the first material gets 0, the
            // second 1, and so on, while a repeated material returns its existing index.
            return this[material] = this.Count;
        }

        class MaterialIntEqualityComparer : IEqualityComparer<ObjectId>
        {
            public bool Equals(ObjectId p, ObjectId q)
            {
                return (p == q);
            }
            public int GetHashCode(ObjectId p)
            {
                return p.ToString().GetHashCode();
            }
        }
    }
}
