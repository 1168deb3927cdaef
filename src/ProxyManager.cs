/*
 * Holds proxy material nodes in a static dictionary keyed by name. Nodes are stored either as they
 * are or, through ReplaceOctaneApiNode and ReplaceNode, together with a swap of the Octane API
 * node in MaterialManager. LoadNodesFromMaterialFile only builds a node tree from an XML file and
 * leaves registering it to the caller. RenderManager walks the same dictionary when it clears API
 * node references.
 */
using System;
using System.Collections.Generic;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    // Proxy materials, held by name. Nothing in the plug-in creates proxies yet.
    public static class ProxyManager
    {
        /// <summary>
        /// One node per name: writing an existing name overwrites its node, and removing an absent
        /// name does nothing.
        /// </summary>
        public static Dictionary<string, Node> m_Proxies = new Dictionary<string, Node>();

        public static bool NodeIsAMaterial(Node node)
        {
            return m_Proxies.ContainsValue(node);
        }

        public static bool ElementIsAProxy()
        {
            if (!UiManager.IsSetupWindowOpen() || UiManager.GetSetupForm().materialTreeView.Nodes.Count == 0)
            {
                return false;
            }
            return NodeIsAMaterial(UiManager.GetSetupForm().materialTreeView.Nodes[0].Tag as Node);
        }

        public static Node LoadNodesFromMaterialFile(string nodeName, string fileName)
        {
            Node node = Node.LoadNodeTreeFromXmlFile(fileName);
            if (node != null)
            {
                node.m_PinName = nodeName;
                // API nodes are created only when the loaded tree has none, so an already bound
                // tree is not created twice.
                if (node.m_OctaneApiNode == IntPtr.Zero)
                {
                    node.CreateOctaneApiNodesForAllPins();
                }
            }
            return node;
        }

        public static void ReplaceOctaneApiNode(string nodeName, Node newNode)
        {
            Node oldNode;
            // An absent name, or one that already holds newNode, just gets the entry written;
            // otherwise MaterialManager swaps the old API node for the new one first.
            if (m_Proxies.TryGetValue(nodeName, out oldNode) && oldNode != newNode)
            {
                MaterialManager.ReplaceOctaneApiNode(oldNode.m_OctaneApiNode, newNode.m_OctaneApiNode);
            }
            m_Proxies[nodeName] = newNode;
        }

        public static void DeleteMaterialNode(string nodeName)
        {
            m_Proxies.Remove(nodeName);
        }

        public static void AppendMaterialNode(Node node, string nodeName)
        {
            m_Proxies[nodeName] = node;
        }

        public static void ReplaceNode(Node oldNode, Node newNode)
        {
            // Only the first name holding oldNode is replaced, and the return leaves the loop
            // right after the dictionary was written.
            foreach (string name in m_Proxies.Keys)
            {
                if (m_Proxies[name] == oldNode)
                {
                    ReplaceOctaneApiNode(name, newNode);
                    return;
                }
            }
        }

        public static void LoadAllProxies()
        {
            foreach (Node node in m_Proxies.Values)
            {
                if (node.m_OctaneApiNode == IntPtr.Zero)
                {
                    node.CreateOctaneApiNodesForAllPins();
                }
            }
        }

        public static void SetupProxyButton()
        {
            // the palette has no proxy button: there is nothing to set up
        }
    }
}
