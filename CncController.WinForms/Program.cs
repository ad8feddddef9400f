/*
 * Runs Velopack's startup handling first, then opens the main window, loading a file given on the
 * command line once it appears.
 */
using Velopack;

namespace CncController.WinForms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        VelopackApp.Build().Run();

        ApplicationConfiguration.Initialize();
        var form = new MainForm();

        // "Open with" from Explorer: CncController.exe "C:\files\cut.nc".
        if (args.Length > 0 && File.Exists(args[0]))
        {
            // Waiting for Shown means the file loads into a form that is already displayed.
            form.Shown += (_, _) => form.LoadFile(args[0]);
        }

        Application.Run(form);
    }
}
