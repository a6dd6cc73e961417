namespace DordaZo
{
    static class MaterialDesignFont
    {
        static readonly System.Reflection.Assembly FontAssembly;
        internal static readonly System.Lazy<System.Drawing.FontFamily> WinForms;

        private static System.Drawing.FontFamily LodWinFormsFont()
        {
            return FontAwesome.Sharp.FormsIconHelper.LoadResourceFont(FontAssembly, "fonts", @"materialdesignicons-webfont.ttf");
        }

        static MaterialDesignFont()
        {
            WinForms = new System.Lazy<System.Drawing.FontFamily>(LodWinFormsFont);
            FontAssembly = typeof(MaterialDesignFont).Assembly;
        }
    }
}
