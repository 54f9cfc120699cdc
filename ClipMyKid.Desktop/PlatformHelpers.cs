/*
 * Hides per-OS differences for revealing files, opening folders and opening web links, and
 * resolves the app's export and sample-footage folders. The path helpers fall back to folders
 * under the user profile when a special-folder lookup returns a path that is not rooted. The
 * launch helpers choose explorer, open or xdg-open by operating system and silently swallow any
 * failure.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ClipMyKid.Desktop;

/// <summary>Finder/Explorer and browser helpers, plus the app's standard folders.</summary>
public static class PlatformHelpers
{
    /// <summary>
    /// When MyVideos does not resolve to a rooted path, falls back to Movies on macOS or Videos
    /// elsewhere, under the user profile.
    /// </summary>
    private static string VideosRoot()
    {
        var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (Path.IsPathRooted(videos))
        {
            return videos;
        }

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(profile, OperatingSystem.IsMacOS() ? "Movies" : "Videos");
    }

    /// <summary>
    /// If LocalApplicationData is not rooted, .local/share under the user profile is used instead.
    /// </summary>
    private static string AppDataRoot()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!Path.IsPathRooted(appData))
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(profile, ".local", "share");
        }

        return appData;
    }

    /// <summary>
    /// Both paths are computed once, when the static properties initialize; neither folder is
    /// created here.
    /// </summary>
    public static string ExportFolder { get; } = Path.Combine(VideosRoot(), "ClipMyKid");
    public static string SampleFolder { get; } = Path.Combine(AppDataRoot(), "ClipMyKid", "SampleFootage");

    public static void RevealInFileManager(string? filePath, string folder)
    {
        try
        {
            // The folder is created first so the file manager has something to open even when no
            // file exists yet.
            Directory.CreateDirectory(folder);
            var haveFile = !string.IsNullOrEmpty(filePath) && File.Exists(filePath);

            if (OperatingSystem.IsWindows())
            {
                // Explorer's /select switch highlights the file inside its folder; without a file,
                // the folder itself opens.
                Process.Start("explorer.exe", haveFile ? $"/select,\"{filePath}\"" : $"\"{folder}\"");
            }
            else if (OperatingSystem.IsMacOS())
            {
                var info = new ProcessStartInfo("open") { UseShellExecute = false };
                if (haveFile)
                {
                    info.ArgumentList.Add("-R");
                    info.ArgumentList.Add(filePath!);
                }
                else
                {
                    info.ArgumentList.Add(folder);
                }

                Process.Start(info);
            }
            else
            {
                // Here the file is not selected; when a file exists, its containing directory is
                // opened instead.
                Process.Start(new ProcessStartInfo("xdg-open")
                {
                    UseShellExecute = false,
                    ArgumentList = { haveFile ? Path.GetDirectoryName(filePath!)! : folder }
                });
            }
        }
        catch
        {
        }
    }

    public static void OpenUrl(string url)
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                Process.Start(new ProcessStartInfo("open") { UseShellExecute = false, ArgumentList = { url } });
            }
            else if (OperatingSystem.IsWindows())
            {
                // On Windows, shell-executing the URL itself lets the system's default handler
                // open it.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo("xdg-open") { UseShellExecute = false, ArgumentList = { url } });
            }
        }
        catch
        {
        }
    }

    public static string FfmpegInstallHint => OperatingSystem.IsMacOS()
        ? "Install it with Homebrew (brew install ffmpeg) and restart ClipMyKid."
        : "Install it (for example: winget install ffmpeg) and restart ClipMyKid.";
}
