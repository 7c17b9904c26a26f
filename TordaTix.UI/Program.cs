using Avalonia;

namespace TordaTix.UI;

internal static class Program
{
    /// <summary>
    /// Nothing may touch Avalonia before AppBuilder is configured, so Main only starts the
    /// desktop lifetime.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
