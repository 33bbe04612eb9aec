using System.Windows;

namespace CodeSafe.App;

public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args) { }
}
