/*
 * Extracts a zip archive into a destination folder using SharpZipLib. UnZipp reads the archive
 * entry by entry and maps each entry name to a full path through ResolveEntryPath. It then creates
 * any needed folders and copies file data in 2048-byte chunks. A shared static flag makes a call
 * that starts during another extraction skip the work, and the finally block clears that flag and
 * closes the streams.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
namespace DordaZo.Helpers.ZipUtility;

public static class ZipUtility
{
    /// <summary>
    /// Set for the span of an extraction; a call that finds it set does no extraction and still
    /// returns true.
    /// </summary>
    static bool IsBusy;
    #region Unzip
    /// <summary>
    /// unzip the src dir to the destination path
    /// </summary>
    public static async Task<bool> UnZipp(string srcDirPath, string destDirPath)
    {
        ZipInputStream? ZipInputStream = null;
        FileStream? fileStreamOut = null;
        try
        {
            if (IsBusy == false)
            {
                IsBusy = true;
                // The destination is taken as a folder path ending in a separator, so "C:\out\"
                // creates "C:\out".
                Directory.CreateDirectory(Path.GetDirectoryName(destDirPath));
                ZipInputStream = new ZipInputStream(File.OpenRead(srcDirPath));
                while (ZipInputStream.GetNextEntry() is { } entry)
                {
                    // Throws IOException for a name resolving outside the destination, which ends
                    // the whole extraction.
                    string entryPath = ResolveEntryPath(destDirPath, entry.Name);
                    string spath = Path.GetDirectoryName(entryPath);
                    // creation of directory for input stream
                    if (!Directory.Exists(spath))
                    {
                        Directory.CreateDirectory(spath);
                    }

                    if (!entry.IsDirectory)
                    {
                        fileStreamOut = File.Create(entryPath);

                        int size = 2048;
                        byte[] data = new byte[size];
                        //read from zip input stream and write to file
                        while ((size = ZipInputStream.Read(data, 0, data.Length)) > 0)
                        {
                            fileStreamOut.Write(data, 0, size);
                        }
                    }
                    fileStreamOut?.Close();
                }
                IsBusy = false;
            }
            return await Task.FromResult(true);
        }
        catch (ThreadAbortException) { }
        catch (Exception exc) { throw exc; }
        finally
        {
            if (ZipInputStream is not null)
                ZipInputStream.Close();
            if (fileStreamOut is not null)
                fileStreamOut.Close();
            IsBusy = false;
        }
        // Reached only when a ThreadAbortException is caught above.
        return await Task.FromResult(false);
    }

    private static string ResolveEntryPath(string destDirPath, string entryName)
    {
        string fullDest = Path.GetFullPath(destDirPath);
        // Without a trailing separator the parent folder becomes the base, so "C:\out" gives
        // "C:\".
        string baseDir = fullDest.EndsWith(Path.DirectorySeparatorChar.ToString())
            ? fullDest
            : Path.GetDirectoryName(fullDest) ?? fullDest;
        // The trailing separator keeps a sibling such as "C:\outer" from matching a base of
        // "C:\out".
        if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            baseDir += Path.DirectorySeparatorChar;
        // Plain concatenation, so destDirPath must end with a separator: "C:\out\" plus "a/b.txt"
        // gives "C:\out\a\b.txt", while "../x" gives "C:\x" and fails the check.
        string target = Path.GetFullPath(destDirPath + entryName);
        if (!target.StartsWith(baseDir, StringComparison.Ordinal))
            throw new IOException($"Archive entry '{entryName}' is outside the destination folder.");
        return target;
    }
    #endregion
}
