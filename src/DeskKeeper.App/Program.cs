using Velopack;

namespace DeskKeeper.App;

/// <summary>The start: Velopack's install and update hooks first, then the app, hidden in the tray when asked.</summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        var app = new App { StartInTray = args.Contains("--tray", StringComparer.OrdinalIgnoreCase) };
        app.InitializeComponent();
        app.Run();
    }
}
