// Stand-in for the FontAwesome.Sharp package (icon-font controls for WinForms), which no registry here serves
// for net48. Only the controls, enums and helpers that 003_DordaZo uses; the icons draw blank (no icon font is
// shipped), the controls otherwise behave as their WinForms base classes.
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FontAwesome.Sharp
{
    public enum IconChar { None, FolderOpen, Save, Stethoscope }

    public enum MaterialIcons { None }

    public enum IconFont { Auto, Solid, Regular, Brands }

    public enum FlipOrientation { Normal, Horizontal, Vertical }

    public static class FormsIconHelper
    {
        /// <summary>A blank bitmap of the icon's size (no icon font here).</summary>
        public static Bitmap ToBitmap(this IconChar icon, Color color, int size = 48, double rotation = 0, FlipOrientation flip = FlipOrientation.Normal)
        {
            return new Bitmap(Math.Max(1, size), Math.Max(1, size));
        }

        /// <summary>Loads the font embedded in the assembly under folder/fontFile into a private collection.</summary>
        public static FontFamily LoadResourceFont(Assembly assembly, string path, string fontFile)
        {
            string name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(path + "." + fontFile, StringComparison.OrdinalIgnoreCase));
            if (name == null) throw new FileNotFoundException("Embedded font not found", fontFile);
            byte[] data;
            using (var stream = assembly.GetManifestResourceStream(name))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                data = ms.ToArray();
            }
            var fonts = new PrivateFontCollection();
            IntPtr mem = Marshal.AllocCoTaskMem(data.Length);
            Marshal.Copy(data, 0, mem, data.Length);
            fonts.AddMemoryFont(mem, data.Length);
            return fonts.Families[0];
        }
    }

    public class IconPictureBox<TEnum> : PictureBox where TEnum : struct, Enum
    {
        public IconPictureBox(FontFamily fontFamily) { IconFontFamily = fontFamily; }
        public FontFamily IconFontFamily { get; }
        public TEnum IconChar { get; set; }
        public Color IconColor { get; set; } = Color.Black;
        public int IconSize { get; set; } = 32;
        public FlipOrientation Flip { get; set; }
        public double Rotation { get; set; }
    }

    public class IconToolStripButton<TEnum> : ToolStripButton where TEnum : struct, Enum
    {
        public IconToolStripButton(FontFamily fontFamily) { IconFontFamily = fontFamily; }
        public FontFamily IconFontFamily { get; }
        public TEnum IconChar { get; set; }
        public Color IconColor { get; set; } = Color.Black;
        public int IconSize { get; set; } = 16;
        public FlipOrientation Flip { get; set; }
        public double Rotation { get; set; }
    }

    public class IconToolStripButton : IconToolStripButton<IconChar>
    {
        public IconToolStripButton() : base(null) { }
        public IconFont IconFont { get; set; }
    }

    public class IconButton : Button
    {
        public IconChar IconChar { get; set; }
        public Color IconColor { get; set; } = Color.Black;
        public int IconSize { get; set; } = 48;
        public IconFont IconFont { get; set; }
        public FlipOrientation Flip { get; set; }
        public double Rotation { get; set; }
    }

    public class IconDropDownButton : ToolStripDropDownButton
    {
        public IconChar IconChar { get; set; }
        public Color IconColor { get; set; } = Color.Black;
        public int IconSize { get; set; } = 16;
        public IconFont IconFont { get; set; }
        public FlipOrientation Flip { get; set; }
        public double Rotation { get; set; }
    }
}
