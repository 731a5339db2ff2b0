/*
 * Copies a folder tree and finds a folder path not yet in use.
 */
using System.IO;

namespace Lib.Base
{
    public static class DirectoryHelper
    {
        public static void CopyFolder(string src, string tgt)
        {
            // The recursion creates each target folder and overwrites files of the same name;
            // files already in the target that the source lacks are left alone.
            Directory.CreateDirectory(tgt);
            foreach (var file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(tgt, Path.GetFileName(file)), true);
            foreach (var dir in Directory.GetDirectories(src))
                CopyFolder(dir, Path.Combine(tgt, Path.GetFileName(dir)));
        }

        public static string GetNotExistDirPath(this string path)
        {
            // An empty extension makes the whole path the stem, so "out" becomes "out (1)".
            return FileHelper.GetNotExistPath(path, "");
        }
    }
}
