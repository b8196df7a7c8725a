using System.IO;

namespace MiveRel.vCenterPlugin.Common.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// Silently deletes file. Returns true if file exists and deletion succeeded, otherwise false.
        /// </summary>
        public static bool FileDeleteSilent(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                    return true;
                }
                catch
                {
                    // pass
                }
            }

            return false;
        }

        /// <summary>
        /// Silently copies file to dest. Return true if file exists and copy succeeded.
        /// </summary>
        public static bool FileCopySilent(string source, string dest)
        {
            if (File.Exists(source))
            {
                try
                {
                    File.Copy(source, dest, true);
                    return true;
                }
                catch
                {
                    // pass
                }
            }

            return false;
        }
    }
}
