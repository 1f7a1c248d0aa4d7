/*
 * Asks the Windows shell for the Saved Games known folder and falls back to "Saved Games" under
 * the user profile when the call fails, returns an error, or yields an empty path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DcsWebDatalink;

/// <summary>Resolves the Saved Games folder via the Known Folders API, falling back to the user profile's "Saved Games" folder</summary>
public static class KnownFolders
{
    private static readonly Guid FolderIdSavedGames = new("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4");

    public static string SavedGames()
    {
        nint pszPath = nint.Zero;
        try
        {
            // Zero is S_OK; a zero token selects the current user.
            if (SHGetKnownFolderPath(FolderIdSavedGames, 0, 0, out pszPath) == 0 && pszPath != nint.Zero)
            {
                string? path = Marshal.PtrToStringUni(pszPath);
                if (!string.IsNullOrEmpty(path)) return path;
            }
        }
        catch { }
        finally
        {
            // The shell allocates the string with the COM task allocator, so it is freed here on
            // every path.
            if (pszPath != nint.Zero) Marshal.FreeCoTaskMem(pszPath);
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games");
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(in Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);
}
