namespace LanroLia.Common.IO
{
    public static class FileHelper
    {
        /// <summary>Writes a file through a temporary file so that a reader never sees it half written.</summary>
        public static void WriteAllTextAtomic(string path, string contents)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, contents);
            File.Move(tempPath, path, true);
        }
    }
}
