using LanroLia.DTO;

namespace LanroLia.Common.Storage
{
    /// <summary>Objects kept across restarts, each by its type and <see cref="DtoBase.Uid" />.</summary>
    public interface IPersistStorage
    {
        /// <summary>Loads the object of the given id, or null when none is stored.</summary>
        T LoadObject<T>(string uid) where T : DtoBase;

        /// <summary>Stores (adds or replaces) the object under its <see cref="DtoBase.Uid" />.</summary>
        void SaveObject<T>(T obj) where T : DtoBase;

        /// <summary>Removes the object of the given id; false when none was stored.</summary>
        bool RemoveObject<T>(string uid) where T : DtoBase;
    }
}
