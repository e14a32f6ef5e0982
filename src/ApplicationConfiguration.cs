namespace WorshipMaker;

/// <summary>
/// The SDK generates this class only for .NET 6 and later; on .NET Framework it is written here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
