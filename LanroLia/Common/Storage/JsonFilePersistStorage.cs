/*
 * Stores each DTO as a JSON file in a folder named after the generic type argument, with the
 * object's Uid as the file name. Loads, saves and removals on one instance run one at a time under
 * a single lock, and writes go through a temporary file.
 */
using LanroLia.Common.IO;
using LanroLia.DTO;
using LanroLia.Utils.Serialization;

namespace LanroLia.Common.Storage
{
    /// <summary>Persist storage keeping each object as a JSON file: {root}/{type name}/{uid}.json.</summary>
    public sealed class JsonFilePersistStorage : IPersistStorage
    {
        private readonly object _sync = new();

        public JsonFilePersistStorage(string rootDirectory)
        {
            RootDirectory = rootDirectory;
        }

        public string RootDirectory { get; }

        public T LoadObject<T>(string uid) where T : DtoBase
        {
            var path = GetPath<T>(uid);
            lock (_sync)
            {
                return File.Exists(path) ? JsonSerializationHelper.FromJson<T>(File.ReadAllText(path)) : null;
            }
        }

        public void SaveObject<T>(T obj) where T : DtoBase
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            var path = GetPath<T>(obj.Uid);
            lock (_sync)
            {
                FileHelper.WriteAllTextAtomic(path, JsonSerializationHelper.ToJson(obj));
            }
        }

        public bool RemoveObject<T>(string uid) where T : DtoBase
        {
            var path = GetPath<T>(uid);
            lock (_sync)
            {
                if (!File.Exists(path))
                {
                    return false;
                }

                File.Delete(path);
                return true;
            }
        }

        private string GetPath<T>(string uid)
        {
            // Every public method builds its path here first, so a null or empty id, including a
            // saved object's Uid, throws ArgumentException.
            if (string.IsNullOrEmpty(uid))
            {
                throw new ArgumentException("Object id is empty", nameof(uid));
            }

            // Characters not allowed in file names become '_', so ids such as 'a/b' and 'a_b' map
            // to the same file.
            var fileName = string.Concat(uid.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // The folder is the type's short name without its namespace, taken from T as declared
            // rather than from the object's runtime type.
            return Path.Combine(RootDirectory, typeof(T).Name, fileName + ".json");
        }
    }
}
