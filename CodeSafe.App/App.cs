using System.IO;
using System.Windows;

namespace CodeSafe.App;

/// <summary>
/// Der Start: Einstellungen, Sprache und Design, dann das Startfenster. Mit «--hilfebilder &lt;Ordner&gt;»
/// entstehen stattdessen die Hilfebilder. Das Programm endet mit seinem Hauptfenster; wer ein neues
/// Hauptfenster öffnet, macht es zu <see cref="Application.MainWindow"/>, bevor er das alte schliesst.
/// </summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        bool helpShots = args.Length >= 2 && args[0] == "--hilfebilder";
        // The help pictures show the defaults, not the user's settings, and never change the file.
        if (helpShots) AppSettings.ReadOnly = true;
        else AppSettings.Load();
        Localizer.Set(AppSettings.Current.Language);
        // ThemeManager works on Application.Current, so the application object comes first.
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        ThemeManager.Apply(AppSettings.Current.Theme);

        if (helpShots)
        {
            var folder = Path.GetFullPath(args[1]);
            // HelpShots awaits the dispatcher, so it starts once the application runs.
            app.Startup += (_, _) => HelpShots.Run(folder);
            app.Run();
        }
        else
            app.Run(new StartWindow(AppSettings.Current.LastVaultPath));
    }
}
