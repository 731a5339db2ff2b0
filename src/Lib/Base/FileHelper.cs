/*
 * Deletes files and folders off the calling thread and builds paths that nothing occupies yet.
 * Both deletes go through DeleteAsync, which runs the delete on the thread pool and reports any
 * failure to the optional log.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Lib.Base
{
    public static class FileHelper
    {
        /// <summary>
        /// A missing file is no error. A failure goes to log, and is thrown when isThrow.
        /// </summary>
        public static Task DeleteFileAsync(string path, Action<string> log = null, bool isThrow = false)
        {
            return DeleteAsync(path, () =>
            {
                if (File.Exists(path))
                    File.Delete(path);
            }, log, isThrow);
        }

        public static Task DeleteDirectoryAsync(string path, bool recursive, Action<string> log, bool isThrow)
        {
            return DeleteAsync(path, () =>
            {
                // Without recursive, a non-empty folder throws IOException, which takes the same
                // log and isThrow path.
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive);
            }, log, isThrow);
        }

        /// <summary>
        /// The path itself when nothing stands there, else "name (1).ext", "name (2).ext", ...
        /// </summary>
        public static string GetNotExistFilePath(this string path)
        {
            return GetNotExistPath(path, Path.GetExtension(path));
        }

        internal static string GetNotExistPath(string path, string ext)
        {
            var stem = path.Substring(0, path.Length - ext.Length);
            var free = path;
            // Counting goes on until neither a file nor a folder holds the name, so a folder
            // called "a (1).txt" also skips that number.
            for (var i = 1; File.Exists(free) || Directory.Exists(free); i++)
                free = $"{stem} ({i}){ext}";
            return free;
        }

        private static async Task DeleteAsync(string path, Action delete, Action<string> log, bool isThrow)
        {
            try
            {
                // An exception from the delete surfaces at this await, so the catch below sees it.
                await Task.Run(delete);
            }
            catch (Exception e)
            {
                log?.Invoke($"Delete {path} failed: {e.Message}");
                // A bare throw keeps the original stack trace.
                if (isThrow)
                    throw;
            }
        }
    }
}
