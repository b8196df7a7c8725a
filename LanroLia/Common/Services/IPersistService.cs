using LanroLia.Common.Storage;

namespace LanroLia.Common.Services
{
    public interface IPersistService
    {
        IPersistStorage Storage { get; }
    }

    /// <summary>The persist service of the platform: a JSON file storage under the data directory.</summary>
    public sealed class PersistService : IPersistService
    {
        public PersistService(string dataDirectory)
        {
            Storage = new JsonFilePersistStorage(Path.Combine(dataDirectory, "storage"));
        }

        public IPersistStorage Storage { get; }
    }
}
