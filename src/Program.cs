/*
 * Entry point. Only one launcher runs: a second start signals the first through SingleInstance and
 * exits, and the first brings its main window forward on the UI thread.
 */
using Avalonia;
using Avalonia.Threading;

namespace DravoNix.Launcher;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (!SingleInstance.TryEnter())
            return;
        SingleInstance.ListenForActivation(() => Dispatcher.UIThread.Post(App.Activate));
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            SingleInstance.Release();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
