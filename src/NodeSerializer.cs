/*
 * Holds one serializable node record: its type, its own reference number, a pin name, a parent
 * reference number, and a value kept in three forms (Float4, Int3 and string).
 */
using System;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    [Serializable]
    public class NodeSerializer
    {
        /// <summary>
        /// Fields start as empty strings and zero values, so a record whose properties are never
        /// set still has no null members.
        /// </summary>
        private string nodeType = "";
        private int nodeReferenceNumber = 0;
        private string pinName = "";
        private int parentNodeReferenceNumber = 0;

        private Float4 nodeValueFloat4 = new Float4(0, 0, 0, 0);
        private Int3 nodeValueInt3 = new Int3(0, 0, 0);
        private string nodeValueString = "";

        public int NodeReferenceNumber
        {
            get { return nodeReferenceNumber; }
            set { nodeReferenceNumber = value; }
        }

        public string NodeType
        {
            get { return nodeType; }
            set { nodeType = value; }
        }

        public int ParentNodeReferenceNumber
        {
            get { return parentNodeReferenceNumber; }
            set { parentNodeReferenceNumber = value; }
        }

        public string PinName
        {
            get { return pinName; }
            set { pinName = value; }
        }

        public Float4 NodeValueFloat4
        {
            get { return nodeValueFloat4; }
            set { nodeValueFloat4 = value; }
        }

        public Int3 NodeValueInt3
        {
            get { return nodeValueInt3; }
            set { nodeValueInt3 = value; }
        }

        public string NodeValueString
        {
            get { return nodeValueString; }
            set { nodeValueString = value; }
        }

        /// <summary>
        /// Public parameterless constructor, which serializers such as XmlSerializer need in order
        /// to create the object before setting its properties.
        /// </summary>
        public NodeSerializer()
        {
        }
    }
}
