namespace gimmeports_gui
{
    /// <summary>
    /// GimmePorts, a program that watches for applications opening ports and then creates port mappings on the router for them
    /// </summary>
    static class GimmePorts
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for COM-based features
        /// such as the clipboard and common dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // To customize application configuration such as set high DPI settings or default font,
            // see https://aka.ms/applicationconfiguration.
            ApplicationConfiguration.Initialize();
            Application.Run(new Form1());
        }
    }
}
