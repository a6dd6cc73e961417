namespace DordaZo
{
    /// <summary>
    /// The application's start-up configuration (what the .NET 6+ WinForms generator emits for this project:
    /// visual styles and GDI+ text rendering).
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
