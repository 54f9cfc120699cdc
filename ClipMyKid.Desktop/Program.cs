/*
 * Starts the Avalonia desktop app once OCR is configured.
 */
using Avalonia;

namespace ClipMyKid.Desktop
{
sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before startup so any recognition the UI triggers already uses the platform reader.
        PlatformOcr.Install();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
}
