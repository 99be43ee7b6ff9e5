using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StorageUtils
{
    /// <summary>
    /// Files kept in a folder under a base path.
    /// </summary>
    public static class StorageUtils
    {
        /// <summary>
        /// The names of the files in the folder, in order; empty when the folder does not exist.
        /// </summary>
        public static List<string> GetFileNamesInFolder(string folder, string basePath)
        {
            string path = Path.Combine(basePath, folder);
            if (!Directory.Exists(path))
                return new List<string>();

            return Directory.GetFiles(path).Select(x => Path.GetFileName(x)).OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Opens a file of the folder for reading; it may still be written or deleted meanwhile.
        /// </summary>
        public static Stream ReadFileInFolder(string file, string folder, string basePath)
        {
            return new FileStream(Path.Combine(basePath, folder, file), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>
        /// Deletes a file of the folder; false when it does not exist.
        /// </summary>
        public static bool DeleteFileInFolder(string file, string folder, string basePath)
        {
            string path = Path.Combine(basePath, folder, file);
            if (!File.Exists(path))
                return false;

            File.Delete(path);
            return true;
        }
    }
}
