// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Colors and the colour dialog of Autodesk.AutoCAD.Windows),
// written from the project's callers. Not AutoCAD.
using System;
using System.Linq;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer,
        ByBlock,
        ByColor,
        ByAci
    }

    public sealed class Color
    {
        private Color(short colorIndex) { ColorIndex = colorIndex; }

        public short ColorIndex { get; }

        /// <summary>Index 0 is ByBlock, 256 ByLayer, 1 to 255 the colour index palette.</summary>
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorIndex < 0 || colorIndex > 256) throw new ArgumentOutOfRangeException(nameof(colorIndex));
            return new Color(colorIndex);
        }

        /// <summary>
        /// The RGB of the index, from the palette's layout: 1-9 the named colours and greys, 10-249 twenty-four hues
        /// in five shades, full (even) and pale (odd), 250-255 greys. ByLayer and ByBlock take index 7, the colour of
        /// the default layer.
        /// </summary>
        public System.Drawing.Color ColorValue => Rgb(ColorIndex);

        private static readonly int[] Named = { 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
        private static readonly double[] Shades = { 1, 0.65, 0.5, 0.3, 0.15 };

        private static System.Drawing.Color Rgb(int i)
        {
            if (i == 0 || i == 256) i = 7;
            if (i < 10) return System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(Named[i - 1]));
            if (i >= 250)
            {
                var g = 51 + (i - 250) * 204 / 5;
                return System.Drawing.Color.FromArgb(g, g, g);
            }
            double hue = (i / 10 - 1) * 15, v = 255 * Shades[i % 10 / 2], s = i % 2 == 0 ? 1 : 0.5;
            Func<double, int> channel = n =>
            {
                var k = (n + hue / 60) % 6;
                return (int)Math.Round(v - v * s * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1)));
            };
            return System.Drawing.Color.FromArgb(channel(5), channel(3), channel(1));
        }

        internal static Color Nearest(System.Drawing.Color c)
            => new Color((short)Enumerable.Range(1, 255).OrderBy(i =>
            {
                var p = Rgb(i);
                return Math.Pow(p.R - c.R, 2) + Math.Pow(p.G - c.G, 2) + Math.Pow(p.B - c.B, 2);
            }).First());
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The stand-in shows the Windows Forms colour dialog and takes the palette index nearest the picked colour.</summary>
    public class ColorDialog
    {
        public Color Color { get; set; }

        public System.Windows.Forms.DialogResult ShowDialog()
        {
            using (var dialog = new System.Windows.Forms.ColorDialog { Color = (Color ?? Color.FromColorIndex(ColorMethod.ByAci, 7)).ColorValue })
            {
                var result = dialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK) Color = Color.Nearest(dialog.Color);
                return result;
            }
        }
    }
}
