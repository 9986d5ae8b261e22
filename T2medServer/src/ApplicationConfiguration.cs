// To customize application configuration such as set high DPI settings or default font,
// see https://aka.ms/applicationconfiguration.

/// <summary>
/// Runs before any form is created, since visual style and text rendering defaults must be set
/// first.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Initializes the application settings.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
