// Stand-in for AutoCAD's managed API (the host program is not rebuilt): entity colours.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer, ByBlock, ByColor, ByAci, Foreground, None }

    /// <summary>An immutable colour with value equality. ByLayer is index 256, ByBlock index 0.</summary>
    public sealed class Color : IEquatable<Color>
    {
        private Color(ColorMethod colorMethod, short colorIndex)
        {
            ColorMethod = colorMethod;
            ColorIndex = colorMethod == ColorMethod.ByLayer ? (short)256
                : colorMethod == ColorMethod.ByBlock ? (short)0 : colorIndex;
        }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            return new Color(colorMethod, colorIndex);
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;

        public bool Equals(Color other)
        {
            return other != null && other.ColorMethod == ColorMethod && other.ColorIndex == ColorIndex;
        }

        public override bool Equals(object obj) => Equals(obj as Color);
        public override int GetHashCode() => ((int)ColorMethod << 16) ^ ColorIndex;

        /// <summary>"BYLAYER", "BYBLOCK", or the colour index.</summary>
        public override string ToString()
        {
            if (IsByLayer) return "BYLAYER";
            if (IsByBlock) return "BYBLOCK";
            return ColorIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
