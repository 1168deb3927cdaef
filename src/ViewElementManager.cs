/*
 * Holds a static map from AutoCAD ObjectId to plugin Node; CreateViewDictionary replaces it with
 * an empty map.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Cysarel.OctaneRender.AutoCADPlugin {
    public class ViewElementManager {
        public static Dictionary<ObjectId, Node> m_Views = new Dictionary<ObjectId, Node>();

        public static void CreateViewDictionary() {
            m_Views = new Dictionary<ObjectId, Node>();
        }
    }
}
