/*
 * Loads plug-in settings from an XML file in the user's local application data folder when a
 * Configuration is constructed, and writes them back on SaveSettings. A missing file means the
 * defaults in ConfigurationData are used; any exception while reading or writing goes to
 * UiManager.DisplayException instead of propagating.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    /// <summary>
    /// XmlSerializer reads and writes these public fields by name, and a field absent from an older
    /// file keeps the default given here.
    /// </summary>
    public class ConfigurationData
    {
        public double SceneScaleFactor = 1.0;
        public double TransparencyTransmittance = 0.5;
        public double DefaultSpecular = 0.2;
        public bool RefreshOnViewChange = false;
        public bool ScaleSlidersLocked = true;
        public bool LockAspectRatio = true;
        public double LiveDbTextureScaling = 1.0;
        public bool WarnIfTexturemapsNotFound = true;
        public string MissingTexturemapsSearchFolder = "";
        public long MaximumPolygons = 1000000;
        public double SurfaceTriangulationLOD = 0.05;
        public double SolidTriangulationLOD = 0.01;
        public double SmoothingAngle = 30.0;
        public bool DisplayDiagnostics = false;
        public bool ResolutionLocked = false;
    }

    public class Configuration
    {
        /// <summary>
        /// Both parts start with a backslash because they are joined to paths with + rather than
        /// Path.Combine.
        /// </summary>
        public const string configurationFolder = "\\OctaneRender for AutoCAD";
        public const string configurationFile = "\\Configuration.xml";

        public ConfigurationData m_ConfigurationData;

        public Configuration()
        {
            m_ConfigurationData = new ConfigurationData();
            try
            {
                string fileName = GetConfigurationFolder() + configurationFile;
                if (File.Exists(fileName))
                {
                    using (StreamReader reader = new StreamReader(fileName))
                    {
                        // The result replaces the defaults only if Deserialize finishes; an error
                        // leaves the defaults in place.
                        m_ConfigurationData = (ConfigurationData)new XmlSerializer(typeof(ConfigurationData)).Deserialize(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("Configuration", ex);
            }
        }

        private static string GetConfigurationFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + configurationFolder;
        }

        public void SaveSettings()
        {
            try
            {
                if (!Directory.Exists(GetConfigurationFolder()))
                {
                    Directory.CreateDirectory(GetConfigurationFolder());
                }
                using (StreamWriter writer = new StreamWriter(GetConfigurationFolder() + configurationFile))
                {
                    new XmlSerializer(typeof(ConfigurationData)).Serialize(writer, m_ConfigurationData);
                }
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("SaveSettings", ex);
            }
        }
    }
}
