// Plain stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.GraphicsInterface material parts and Autodesk.AutoCAD.Colors), not AutoCAD.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum Method
    {
        Inherit = 0,
        Override = 1
    }

    public enum Source
    {
        File = 1
    }

    public class Mapper
    {
    }

    public class MaterialColor
    {
        /// <summary>
        /// The method and factor are dropped; AutoCAD's MaterialColor keeps both.
        /// </summary>
        public MaterialColor(Method method, double factor, EntityColor color)
        {
            Color = color;
        }

        public EntityColor Color { get; private set; }
    }

    public class MaterialTexture : DisposableWrapper
    {
    }

    public class ImageTexture : MaterialTexture
    {
    }

    public class ImageFileTexture : ImageTexture
    {
        public string SourceFileName { get; set; }
    }

    public class MaterialMap
    {
        public MaterialMap()
        {
        }

        /// <summary>
        /// Source, blendFactor and mapper are dropped here; AutoCAD keeps them.
        /// </summary>
        public MaterialMap(Source source, MaterialTexture texture, double blendFactor, Mapper mapper)
        {
            Texture = texture;
        }

        public MaterialTexture Texture { get; private set; }
    }

    public class MaterialDiffuseComponent
    {
        public MaterialDiffuseComponent(MaterialColor color, MaterialMap map)
        {
            Color = color;
            Map = map;
        }

        public MaterialColor Color { get; private set; }
        public MaterialMap Map { get; private set; }
    }

    public class MaterialSpecularComponent
    {
        /// <summary>
        /// Color and map are dropped; AutoCAD's component keeps them.
        /// </summary>
        public MaterialSpecularComponent(MaterialColor color, MaterialMap map, double gloss)
        {
            Gloss = gloss;
        }

        public double Gloss { get; private set; }
    }

    public class MaterialOpacityComponent
    {
        /// <summary>
        /// The map is dropped; AutoCAD's component keeps it.
        /// </summary>
        public MaterialOpacityComponent(double percentage, MaterialMap map)
        {
            Percentage = percentage;
        }

        public double Percentage { get; private set; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public struct EntityColor
    {
        public EntityColor(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
    }

    public class Color
    {
        private Color(System.Drawing.Color value)
        {
            ColorValue = value;
        }

        public System.Drawing.Color ColorValue { get; private set; }

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            return new Color(System.Drawing.Color.FromArgb(red, green, blue));
        }
    }
}
