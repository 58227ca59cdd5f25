/*
 * Entry point that initializes application configuration and then runs MainForm until it closes.
 */
namespace NorreRen;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
