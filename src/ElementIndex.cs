/*
 * Pairs a material ObjectId with a view ObjectId; the constructor sets both to the same id.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    public class ElementIndex
    {
        public ObjectId m_MaterialIndex;
        public ObjectId m_ViewIndex;

        public ElementIndex(ObjectId id)
        {
            m_MaterialIndex = id;
            m_ViewIndex = id;
        }
    }
}
