// Stand-in for the Apple Vision text reader. The real one bridges to macOS's Vision framework,
// which these machines lack and no package serves; this one reports itself unavailable, so the
// built-in digit templates stay in use.
using OpenCvSharp;

namespace ClipMyKid.Services;

public static class MacTextReader
{
    public static bool IsAvailable => false;

    public static Task<string> ReadAsync(Mat image) =>
        throw new PlatformNotSupportedException("Apple Vision text reading is not available here.");
}
