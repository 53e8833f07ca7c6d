using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using DevCertManager.Services.Ca;

namespace DevCertManager;

/// <summary>
/// Entry point: without arguments runs the GUI, with <c>--generate-ca DIR</c> only creates the CA files.
/// </summary>
internal static class Program
{
    private const string GenerateCaSwitch = "--generate-ca";
    private const int AttachParentProcess = -1;

    /// <summary>Attaches the process to the parent console, so that <see cref="Console"/> output is visible.</summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    /// <summary>Application entry point. Dispatches between the GUI and the CA generation command.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The switch must be the first argument and is matched case-insensitively; any other
        // arguments start the GUI.
        if (args.Length > 0 && string.Equals(args[0], GenerateCaSwitch, StringComparison.OrdinalIgnoreCase))
        {
            return GenerateCa(args);
        }

        App app = new();
        // Main is supplied by this class, so the App resources and Startup handler must be wired
        // by hand before Run.
        app.InitializeComponent();
        return app.Run();
    }

    private static int GenerateCa(string[] args)
    {
        // Attaching to the parent console makes Console output from this windowed executable reach
        // the terminal that started it; -1 means the parent process.
        AttachConsole(AttachParentProcess);

        // Exit code 1 signals a usage error, 2 a failure while generating, and 0 that every file
        // was written.
        if (args.Length < 2)
        {
            Console.Error.WriteLine($"Usage: DevCertManager.exe {GenerateCaSwitch} <output directory>");
            return 1;
        }

        try
        {
            foreach (string file in CaGenerator.GenerateFiles(args[1]))
            {
                // Paths are printed fully qualified, so a relative output directory shows where
                // the files ended up.
                Console.WriteLine($"Written: {Path.GetFullPath(file)}");
            }
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            return 2;
        }
    }
}
