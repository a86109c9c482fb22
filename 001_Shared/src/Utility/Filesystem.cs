/*
 * Helpers for copying, creating, deleting, choosing and zipping files and directories, most of
 * which first check for reparse points (links or junctions) through IsLink. Copy and delete
 * helpers mostly catch per-item exceptions, log them and carry on, and report partial failure
 * through a bool or only through the log. RemoveFolder and the public RemoveFilesInFolder both go
 * through the private DirectoryInfo overload, which empties a tree depth-first.
 * CreateTempZipFromPaths writes the given files, or the top-level files of the given directories,
 * into a new zip under the temp path, each under a label folder.
 */
using Shared.Debug;
using System.IO.Compression;

namespace Shared.Utility;

/// <summary>
/// Contains utility methods for manipulating files and directories
/// </summary>
public static class Filesystem
{
    /// <summary>
    /// Check whether given directory is a link
    /// </summary>
    /// <param name="path">The path to examine</param>
    /// <param name="checkParent">Whether to check whether its parent is a link path recursively</param>
    /// <returns></returns>
    public static bool IsLink(string path, bool checkParent = false)
    {
        bool isLink = false;
        try
        {
            // A path counts as a link when its attributes carry the ReparsePoint flag; a missing
            // path throws an IOException subtype, so the result stays false.
            isLink = (System.IO.File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            if (!isLink && checkParent)
            {
                // Only the immediate parent is checked, since the recursive call leaves
                // checkParent false.
                isLink = IsLink(new FileInfo(path).Directory.FullName);
            }
        }
        catch (IOException)
        {
        }

        return isLink;
    }

    public static void RemoveLinkMaybe(string path)
    {
        // If link we need to use File or Directory to dereference the link otherwise it will fail
        try
        {
            // File.Delete removes a file or a file link without following it; any failure is
            // swallowed so that Directory.Delete can try next.
            System.IO.File.Delete(path);
        }
        catch
        {
            // Could be symlink directory
        }

        try
        {
            // Without recursion, Directory.Delete removes a directory link itself but throws on a
            // non-empty real directory, which is then skipped.
            System.IO.Directory.Delete(path);
        }
        catch
        {
            // Skip
        }
    }

    public static void CreateDirectory(string path)
    {
        // A link at the path is removed and a plain file of that name is deleted, so that a real
        // directory can take its place.
        if (IsLink(path))
        {
            RemoveLinkMaybe(path);
        }

        if (System.IO.File.Exists(path))
        {
            System.IO.File.Delete(path);
        }

        if (!System.IO.Directory.Exists(path))
        {
            System.IO.Directory.CreateDirectory(path);
        }

        // If a link to a directory survived removal, Directory.Exists was true for it and nothing
        // was created, so this throws.
        if (IsLink(path))
        {
            throw new System.IO.IOException("Error creating dir: destination exists and is a junction");
        }
    }

    public static void CopyFiles(string sourceDir, string targetDir)
    {
        // Failures here are only logged: a linked target or a failed create stops this level, and
        // each file that fails to copy is skipped while the rest are copied with overwrite.
        if (IsLink(targetDir))
        {
            Log.Dump("Error creating dir: destination exists and is a junction");
            return;
        }

        try
        {
            System.IO.Directory.CreateDirectory(targetDir);
        }
        catch (Exception exception)
        {
            Log.Dump($"Error creating dir '{exception.Message}'");
            return;
        }
        foreach (var file in System.IO.Directory.GetFiles(sourceDir))
        {
            try
            {
                System.IO.File.Copy(file, System.IO.Path.Combine(targetDir, System.IO.Path.GetFileName(file)), true);
            }
            catch (Exception exception)
            {
                Log.Dump($"Error copying file '{exception.Message}'");
            }
        }
        foreach (var directory in System.IO.Directory.GetDirectories(sourceDir))
        {
            // If copying directory to itself, copies recursively forever
            var subPath = Path.GetFileName(directory);
            if (string.IsNullOrEmpty(subPath))
            {
                continue;
            }
            CopyFiles(directory, Path.Combine(targetDir, subPath));
        }
    }

    public static bool CopyAndVerifySize(string path, string newPath, long expectedSize)
    {
        // Because checkParent is true, a link at newPath or at its immediate parent refuses the
        // copy.
        if (Filesystem.IsLink(newPath, true))
        {
            Log.Warn($"Copy failure. Reason: destination dir/file is a junction");
            return false;
        }

        try
        {
            // Copy does not overwrite, so an existing newPath makes this fail and return false.
            System.IO.File.Copy(path, newPath);
        }
        catch (Exception e)
        {
            Log.Warn($"Copy failure. Reason: '{e.Message}.'");
            return false;
        }

        try
        {
            var fileInfo = new System.IO.FileInfo(newPath);
            // For example, an expectedSize of 1024 with 1000 bytes copied returns false after a
            // warning; the copy is left in place.
            var copySuccessful = fileInfo.Length == expectedSize;
            if (fileInfo.Length != expectedSize)
            {
                Log.Warn($"Invalid file size of copied installer. Was '{expectedSize}' but got '{fileInfo.Length}'");
            }

            return copySuccessful;
        }
        catch (Exception exception)
        {
            Log.Warn($"File info failure. Reason: '{exception.Message}.'");
            return false;
        }
    }

    /// <summary>
    /// Removes files if exists.
    /// </summary>
    /// <param name="path">The path to the file to remove.</param>
    public static void RemoveFileIfExists(string path)
    {
        // A missing file is not an error, only a debug log; delete failures are likewise only
        // logged.
        if (!System.IO.File.Exists(path))
        {
            Log.Debug($"Could not locate file in '{path}'.");
            return;
        }

        try
        {
            System.IO.File.Delete(path);
        }
        catch (Exception e)
        {
            Log.Debug($"Could not remove file '{path}'. Reason: '{e.Message}'.");
        }
    }

    /// <summary>
    /// Removes files in folder.
    /// </summary>
    /// <param name="folderName">The folder name.</param>
    public static bool RemoveFilesInFolder(string folderName)
    {
        try
        {
            var dirInfo = new System.IO.DirectoryInfo(folderName);
            // Errors from an invalid path or from listing the folder are logged and give false.
            return RemoveFilesInFolder(dirInfo);
        }
        catch (Exception e)
        {
            Log.Debug($"Could not remove target directory '{folderName}' with reason: '{e.Message}'");
            return false;
        }
    }

    /// <summary>
    /// Removes a folder and its containing items
    /// </summary>
    /// <param name="folderName">The folder name.</param>
    /// <param name="logFileErrors"></param>
    public static bool RemoveFolder(string folderName, bool logFileErrors = false)
    {
        var dirInfo = new System.IO.DirectoryInfo(folderName);
        // The tree is emptied first and then deleted recursively; false from either step makes the
        // result false, so a missing folder gives false.
        var result = RemoveFilesInFolder(dirInfo, logFileErrors);

        try
        {
            dirInfo.Delete(true);
        }
        catch (Exception e)
        {
            result = false;
            if (logFileErrors)
            {
                Log.Debug($"Could not remove target directory '{dirInfo.Name}' with reason: '{e.Message}'");
            }

        }
        return result;
    }

    /// <summary>
    /// Removes files in folder.
    /// </summary>
    /// <param name="dirInfo">The dir info.</param>
    private static bool RemoveFilesInFolder(System.IO.DirectoryInfo dirInfo, bool logFileErrors = false)
    {
        // A missing directory yields false; a linked directory yields true and is left untouched,
        // so nothing behind a link is deleted through it.
        if (!dirInfo.Exists)
        {
            return false;
        }

        if (IsLink(dirInfo.FullName))
        {
            return true;
        }

        var fullSuccess = true;
        var fileInfos = dirInfo.GetFiles();
        foreach (var fileInfo in fileInfos)
        {
            try
            {
                fileInfo.Delete();
            }
            catch (Exception e)
            {
                fullSuccess = false;
                if (logFileErrors)
                {
                    Log.Debug("Could not remove file " + fileInfo.Name + " with reason " + e.Message);
                }
            }
        }
        var childFolders = dirInfo.GetDirectories();
        foreach (var cSubFolder in childFolders)
        {
            fullSuccess = fullSuccess && RemoveFilesInFolder(cSubFolder, logFileErrors);

            try
            {
                // A non-recursive Delete succeeds only once the subfolder is empty, or removes a
                // linked subfolder's link, which the recursive call left alone.
                cSubFolder.Delete();
            }
            catch (Exception e)
            {
                fullSuccess = false;
                if (logFileErrors)
                {
                    Log.Debug("Could not remove directory " + cSubFolder.Name + " with reason " + e.Message);
                }
            }
        }
        return fullSuccess;
    }

    public static System.IO.DirectoryInfo GetMaxVersionInDirs(IEnumerable<System.IO.DirectoryInfo> directories)
    {
        System.Version maxVersion = null;
        System.IO.DirectoryInfo maxDir = null;

        foreach(var dir in directories)
        {
            System.Version currentVersion;
            // Only names that parse as a Version count, compared numerically, so "10.0" beats
            // "9.5". Any Version is greater than null, so the first parseable name starts the
            // maximum, and null is returned when none parse.
            if (System.Version.TryParse(dir.Name, out currentVersion) && currentVersion > maxVersion)
            {
                maxVersion = currentVersion;
                maxDir = dir;
            }
        }

        return maxDir;
    }

    /// <summary>
    /// Creates a temporary directory.
    /// </summary>
    /// <returns>The full path to the temporary directory.</returns>
    public static string CreateTempDirectory()
    {
        // GetTempPath ends with a separator, so the prefix and a new GUID are appended directly
        // and each call gets a distinct directory.
        return System.IO.Directory.CreateDirectory(
            System.IO.Path.GetTempPath() + "evsatix_" + Guid.NewGuid().ToString()).FullName;
    }

    public static string CreateTempZipFromPaths(IEnumerable<(string, string)> paths)
    {
        var tmpZipPath = System.IO.Path.GetTempPath() + "evsatix_logs_" + Guid.NewGuid().ToString() + ".zip";
        using (var zipFileStream = new FileStream(tmpZipPath, FileMode.Create))
        using (var archive = new ZipArchive(zipFileStream, ZipArchiveMode.Create))
        {
            // Each pair is the path to include and the label used as its folder in the zip.
            // Missing paths are logged and skipped, and only access errors are caught here, since
            // AddFileToZip catches its own.
            foreach (var (path, label) in paths)
            {
                try
                {
                    if (System.IO.Directory.Exists(path))
                    {
                        // Only the directory's top-level files are added; subdirectories are not
                        // descended into.
                        AddDirectoryToZip(archive, path, label);
                    }
                    else if (System.IO.File.Exists(path))
                    {
                        AddFileToZip(archive, path, label);
                    }
                    else
                    {
                        Log.Info($"{path} does not exist and will not be included in log archive");
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Log.Error($"Failed to zip: {path}. {e.Message}");
                }
            }

            // Returning inside the using blocks still disposes the archive and stream first, so
            // the zip is complete when the caller gets the path.
            return tmpZipPath;
        }
    }

    private static void AddDirectoryToZip(ZipArchive archive, string directory, string label)
    {
        foreach (string file in System.IO.Directory.GetFiles(directory))
        {
            AddFileToZip(archive, file, label);
        }
    }

    private static void AddFileToZip(ZipArchive archive, string file, string label)
    {
        try
        {
            var filename = System.IO.Path.GetFileName(file);
            var entry = archive.CreateEntry(label + "/" + filename);
            entry.LastWriteTime = System.IO.File.GetLastWriteTime(file);
            // Unix 664 permission in external attributes (shifted by 16 bits for Unix systems)
            entry.ExternalAttributes |= Convert.ToInt32("664", 8) << 16;
            using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var zipStream = entry.Open())
            {
                fileStream.CopyTo(zipStream);
            }
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to add '{file}' to log archive: " + e.Message);
        }
    }
}
