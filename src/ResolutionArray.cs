/*
 * Reads resolution presets once, when an instance is built, by deserializing an XML file next to
 * the plug-in assembly into a ResolutionList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    // The resolution presets, read from Resolutions.xml beside the plug-in assembly.
    public class ResolutionArray
    {
        public const string resolutionsFile = "Resolutions.xml";

        public class Resolution
        {
            public string Description;
            public int Width;
            public int Height;
        }

        /// <summary>
        /// XmlSerializer expects a Resolutions root whose repeated Resolution children become list
        /// entries; each child holds Description, Width and Height elements.
        /// </summary>
        [XmlRoot("Resolutions")]
        public class ResolutionList
        {
            [XmlElement("Resolution")]
            public List<Resolution> Resolutions = new List<Resolution>();
        }

        /// <summary>
        /// Stays null when the file is missing or cannot be read; read errors are shown rather than
        /// thrown, so construction still completes.
        /// </summary>
        public ResolutionList m_ResolutionList = null;

        public ResolutionArray()
        {
            try
            {
                string fileName = Path.Combine(Path.GetDirectoryName(typeof(ResolutionArray).Assembly.Location), resolutionsFile);
                if (File.Exists(fileName))
                {
                    using (StreamReader reader = new StreamReader(fileName))
                    {
                        m_ResolutionList = (ResolutionList)new XmlSerializer(typeof(ResolutionList)).Deserialize(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("ResolutionArray", ex);
            }
        }
    }
}
