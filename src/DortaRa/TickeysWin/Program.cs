using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;

namespace DortaRa.TickeysWin
{
    static class Program
    {
        // The program lives in the tray: closing the main menu leaves it running.
        public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);

        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().UseReactiveUI();
    }
}
