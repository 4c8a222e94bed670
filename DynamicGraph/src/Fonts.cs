/*
 * Shared pixel-sized Arial fonts from 10 to 14 pixels, created once as static fields, so they are
 * usable without ever constructing Fonts.
 */
using System.Drawing;

namespace DynamicGraph
{
    public class Fonts
    {
        public Fonts()
        {
        }

        /// <summary>
        /// Every font below is built from this one family, so changing it restyles all sizes.
        /// </summary>
        public static FontFamily fontFamily = new FontFamily("Arial");
        public static Font Tiny = new Font(fontFamily, 10.0f, FontStyle.Regular, GraphicsUnit.Pixel);
        public static Font Small = new Font(fontFamily, 11.0f, FontStyle.Regular, GraphicsUnit.Pixel);
        public static Font Large = new Font(fontFamily, 12.0f, FontStyle.Regular, GraphicsUnit.Pixel);
        public static Font LargeBold = new Font(fontFamily, 12.0f, FontStyle.Bold, GraphicsUnit.Pixel);
        public static Font Label = new Font(fontFamily, 14.0f, FontStyle.Bold, GraphicsUnit.Pixel);
    }
}
