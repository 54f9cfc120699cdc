using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Avalonia;
using ClipMyKid.Services;

namespace ClipMyKid.Desktop;

/// <summary>
/// Plugs a real writing-recognition (OCR) engine under the app for scoreboards the built-in
/// templates don't recognize. Windows uses its bundled OCR engine; otherwise the built-in
/// templates stay in use.
/// </summary>
public static class PlatformOcr
{
    /// <summary>
    /// Never throws. If no engine can be created, the reader stays unset and Name keeps its
    /// built-in value.
    /// </summary>
    public static void Install()
    {
        try
        {
            // The user's profile languages are tried first, then en-US. Either call can return
            // null.
            var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
                         ?? Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US"));
            if (engine is not null)
            {
                JerseyOcrRecognizer.PlatformTextReader = gray => ReadWindowsAsync(engine, gray);
                Name = "Windows OCR";
            }
        }
        catch
        {
            // Stay on the built-in templates if OCR isn't available.
        }
    }

    public static string Name { get; private set; } = "Built-in templates";

    private static async Task<string?> ReadWindowsAsync(Windows.Media.Ocr.OcrEngine engine, OpenCvSharp.Mat gray)
    {
        using var bgra = new OpenCvSharp.Mat();
        // SoftwareBitmap is created as Bgra8, so input must become four channels. One channel is
        // treated as gray; anything else is assumed to be BGR.
        OpenCvSharp.Cv2.CvtColor(gray, bgra,
            gray.Channels() == 1 ? OpenCvSharp.ColorConversionCodes.GRAY2BGRA : OpenCvSharp.ColorConversionCodes.BGR2BGRA);
        // Bgra8 is four bytes per pixel, so a 64×32 crop copies 8192 bytes.
        var data = new byte[(int)(bgra.Total() * bgra.ElemSize())];
        Marshal.Copy(bgra.Data, data, 0, data.Length);
        using var bitmap = new Windows.Graphics.Imaging.SoftwareBitmap(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, bgra.Width, bgra.Height,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        bitmap.CopyFromBuffer(data.AsBuffer());

        var result = await engine.RecognizeAsync(bitmap);
        return result?.Text;
    }
}

internal static class Program
{
    /// <summary>
    /// Avalonia desktop entrypoint; this file is just the platform bootstrap.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before the UI starts, so the reader is in place before any recognition.
        PlatformOcr.Install();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>Shared between the desktop entrypoint and Avalonia design-time tooling.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
