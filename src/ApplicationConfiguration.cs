using System.Windows.Forms;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Set before any form is created, because these settings only take effect then.
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
