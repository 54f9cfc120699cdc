/*
 * Routes jersey OCR through the macOS text reader when it is available, and records the active
 * engine's label in Name.
 */
using ClipMyKid.Services;

namespace ClipMyKid.Desktop;

public static class PlatformOcr
{
    public static string Name { get; private set; } = "Built-in templates";

    public static void Install()
    {
        if (!OperatingSystem.IsMacOS() || !MacTextReader.IsAvailable) return;
        JerseyOcrRecognizer.PlatformTextReader = MacTextReader.ReadAsync;
        Name = "Apple Vision";
    }
}
