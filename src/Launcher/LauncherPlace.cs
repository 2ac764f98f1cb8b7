/*
 * Finds the install folder from the running executable and spots a macOS copy running from a
 * translocated path.
 */
using System;
using System.IO;
using PEClassic.Update;

namespace PEClassic.Launcher;

internal static class LauncherPlace
{
    public static string Install(UpdatePlatformKind platform)
    {
        string? path = Environment.ProcessPath;
        string directory = string.IsNullOrEmpty(path)
            ? AppContext.BaseDirectory
            : Path.GetDirectoryName(path)!;
        if (platform == UpdatePlatformKind.Mac)
        {
            // Walks up from the executable folder. For Contents/MacOS inside an .app bundle, it
            // returns the folder that holds the bundle, not the bundle itself.
            for (DirectoryInfo? at = new(directory); at != null; at = at.Parent)
                if (at.Name.EndsWith(".app", StringComparison.Ordinal) && at.Parent != null)
                    return at.Parent.FullName;
        }
        // Other platforms, and Mac paths with no .app ancestor, use the executable folder with
        // trailing separators removed.
        return Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// A path with an AppTranslocation segment means macOS is running a quarantined, relocated
    /// copy.
    /// </summary>
    public static bool IsTranslocated(string install) =>
        install.Contains("/AppTranslocation/", StringComparison.Ordinal);
}
