/*
 * Starts the WinForms app with one MainForm configured from the command line.
 */
namespace JalveLor.Client;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(Options.FromArgs(args)));
    }
}
