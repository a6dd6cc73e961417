/*
 * Renders one font glyph, centred, into a new bitmap, with an optional rotate or flip afterwards.
 * The glyphs come from fonts in the shared PrivateFontCollection pfc, which setFontCollection
 * fills from embedded resources and which must be called first. The Material renderer uses the
 * family at index 1 and the Awesome renderer the family at index 0. Each returns a blank bitmap
 * when pfc has too few families for that index.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DordaZo.Helpers
{
    public static class IconUtility
    {
        public static PrivateFontCollection pfc = new PrivateFontCollection();

        /// <summary>
        /// The bitmap is 10 px larger than the requested size on each side, and the font size in
        /// points equals the requested width. The default 14×14 gives a 24×24 bitmap with a 14 pt
        /// font.
        /// </summary>
        public static Bitmap GetMaterialIcon2Bitmap(string icf, Color? c = null, Size? s = null, RotateFlipType rotate = RotateFlipType.RotateNoneFlipNone)
        {
            // fc serves as both hatch foreground and background, so the cross-hatch brush paints a
            // solid colour.
            Color fc = c ?? Color.Black;
            Size sz = s ?? new Size(14, 14);

            int w = sz.Width + 10;

            int h = sz.Height + 10;

            float fs = sz.Width;

            //create bush based on foreground color

            HatchBrush fgBrush = new HatchBrush(HatchStyle.Cross, fc, fc);

            //image to draw a glyph on


            Bitmap img = new Bitmap(w, h);
            // The icon fonts are not embedded (blank placeholders): the icon stays blank.
            if (pfc.Families.Length < 2) { return img; }

            Font fnt = new Font(pfc.Families[1], fs, FontStyle.Regular);

            Graphics graph = Graphics.FromImage(img);

            //setup hight quality text
            graph.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graph.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graph.SmoothingMode = SmoothingMode.HighQuality;

            //measure string to make it centered in the icon
            SizeF stringSize = graph.MeasureString(icf, fnt, w);
            // MeasureString wraps at the bitmap width, so a long string is measured as several
            // lines.
            float sw = stringSize.Width;

            float sh = stringSize.Height;

            // Centring example: a 24 px bitmap with 16 px measured text gives dx = 4. When the
            // glyph is larger than the bitmap, the offset clamps to 0 so drawing starts at the
            // edge and the overflow is clipped.
            float dx = (img.Width - sw) / 2;

            float dy = (img.Height - sh) / 2;

            if (dx < 0) { dx = 0f; }
            if (dy < 0) { dy = 0f; }


            //draw the string at calculated position
            graph.DrawString(icf, fnt, fgBrush, dx, dy);
            // The flip is applied after drawing, so the glyph turns with the image. A 90° or 270°
            // rotation of a non-square bitmap swaps its width and height.
            img.RotateFlip(rotate);


            graph.Flush();


            return img;
        }

        /// <summary>
        /// Same steps as the Material renderer, but it needs only one loaded family and uses index
        /// 0.
        /// </summary>
        public static Bitmap GetAwesomeIcon2Bitmap(string icf, Color? c = null, Size? s = null, RotateFlipType rotate = RotateFlipType.RotateNoneFlipNone)
        {
            Color fc = c ?? Color.Black;
            Size sz = s ?? new Size(14, 14);

            int w = sz.Width + 10;

            int h = sz.Height + 10;

            float fs = sz.Width;

            //create bush based on foreground color
            HatchBrush fgBrush = new HatchBrush(HatchStyle.Cross, fc, fc);


            //image to draw a glyph on
            Bitmap img = new Bitmap(w, h);
            if (pfc.Families.Length < 1) { return img; }
            Font fnt = new Font(pfc.Families[0], fs, FontStyle.Regular); //0(Awesome),1(Material),2(RibboIcon),3(Ionic)
            Graphics graph = Graphics.FromImage(img);

            //setup hight quality text
            graph.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graph.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graph.SmoothingMode = SmoothingMode.HighQuality;

            //measure string to make it centered in the icon
            SizeF stringSize = graph.MeasureString(icf, fnt, w);
            float sw = stringSize.Width;

            float sh = stringSize.Height;

            float dx = (img.Width - sw) / 2;

            float dy = (img.Height - sh) / 2;

            // Clamping keeps an oversized glyph anchored at the top-left instead of starting
            // off-canvas.
            if (dx < 0) { dx = 0f; }
            if (dy < 0) { dy = 0f; }


            //draw the string at calculated position
            graph.DrawString(icf, fnt, fgBrush, dx, dy);
            img.RotateFlip(rotate);

            graph.Flush();

            return img;
        }

        public static Image GetImage(string image, Color? c = null, Size? s = null)
        {
            return null;
        }

        /// <summary>
        /// Reads the named manifest resource from the assembly of context's type and copies it into
        /// unmanaged memory, then registers it with pfc. The name must be the full manifest
        /// resource name. If it is not found, the stream is null and reading Length throws.
        /// </summary>
        public static void setFontCollection(object context, string fontName)
        {
            Stream fontStream = context.GetType().Assembly.GetManifestResourceStream(fontName);
            var fontData = new byte[fontStream.Length];
            fontStream.Read(fontData, 0, (int)fontStream.Length);

            fontStream.Close();
            // This buffer is not released here, since the collection reads the font data from this
            // memory for as long as it uses the font.
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)) * fontData.Length);
            Marshal.Copy(fontData, 0, pointer, fontData.Length);
            pfc.AddMemoryFont(pointer, fontData.Length);
        }
    }
}
