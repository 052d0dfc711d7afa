// To customize application configuration such as set high DPI settings or default font,
// see https://aka.ms/applicationconfiguration.
namespace FilesObfuscator
{
    static class ApplicationConfiguration
    {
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
