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
        AppSettings.Load();
        Localizer.Set(AppSettings.Current.Language);
        // ThemeManager works on Application.Current, so the application object comes first.
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        ThemeManager.Apply(AppSettings.Current.Theme);

        if (args.Length >= 2 && args[0] == "--hilfebilder")
        {
            // The sample run must not change the user's settings file.
            AppSettings.ReadOnly = true;
            var folder = Path.GetFullPath(args[1]);
            // HelpShots awaits the dispatcher, so it starts once the application runs.
            app.Startup += (_, _) => HelpShots.Run(folder);
            app.Run();
        }
        else
            app.Run(new StartWindow(AppSettings.Current.LastVaultPath));
    }
}
