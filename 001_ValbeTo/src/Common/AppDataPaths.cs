using Microsoft.Maui.Storage;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ValbeTo.Common;

/// <summary>
/// Centralizes app data directory paths for MacCatalyst sandbox compatibility.
/// </summary>
public static class AppDataPaths
{
    /// <summary>
    /// Computed once and reused for every folder under the app data root.
    /// </summary>
    private static string? _cachedBasePath;
    private static string GetBasePath()
    {
        if (_cachedBasePath != null) return _cachedBasePath;

        // Use MAUI FileSystem.AppDataDirectory as the primary source
        try
        {
            // Any exception or empty result here falls through to the per-OS folders below.
            string mauiPath = FileSystem.AppDataDirectory;
            if (!string.IsNullOrEmpty(mauiPath))
            {
                _cachedBasePath = Path.Combine(mauiPath, "ValbeTo");
                return _cachedBasePath;
            }
        }
        catch { }

        // Fallback when the MAUI path is unavailable
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            _cachedBasePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "ValbeTo");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _cachedBasePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValbeTo");
        }
        else
        {
            _cachedBasePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "share", "ValbeTo");
        }

        return _cachedBasePath;
    }

    /// <summary>
    /// Gets the path of a directory under the app's data folder.
    /// </summary>
    public static string GetDirectoryPath(string folderName)
    {
        // Only builds the path. Callers create the folder themselves.
        return Path.Combine(GetBasePath(), folderName);
    }
}
