namespace MitaVan
{
    internal static class ApplicationConfiguration
    {
        /// <summary>
        /// Call before any window is created, since these settings apply application-wide.
        /// </summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
#if NET
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        }
    }
}
