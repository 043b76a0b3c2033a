using System.Windows.Forms;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Set before any form is created, because these settings only take effect then.
#if NETCOREAPP3_0_OR_GREATER
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
