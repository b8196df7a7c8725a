/*
 * Keeps the plugin registration record in IPersistStorage as a single named parameter. Save
 * encrypts the record's properties with CryptoHelper using SecureData key material, then stores
 * the record as JSON under a fixed id; Load reads the JSON back and decrypts it. Load, Save and
 * Remove report failure by logging and returning null or false, never by throwing.
 */
using NLog;
using LanroLia.Common.DTO;
using LanroLia.Common.Log;
using LanroLia.Common.Storage;
using LanroLia.DTO;
using LanroLia.Utils;
using LanroLia.Utils.Serialization;
using MiveRel.vCenter.Utils.DTO;

namespace MiveRel.vCenter.Utils;

public static class VCenterRegistrationRepository
{
    #region LOCAL_CONSTANTS

    /// <summary>
    /// All three methods address the record by this one id, so the storage holds at most one
    /// registration under it.
    /// </summary>
    private const String PLUGIN_OBJ_ID = "plugin.setup.info";

    /// <summary>
    /// Created once when the type initializes. Save and Load both take InitVector and PassPhrase
    /// from this same instance.
    /// </summary>
    private static readonly SecureData secureData = new SecureData().EnsureCreated();

    private static readonly NLog.ILogger Log = PlatformLogManager.GetDefaultLogger();

    #endregion

    #region PUBLIC_STATIC_ACCESSORS

    /// <summary>
    /// Returns null when db is null, when no record exists, when its Value is null, or when reading
    /// or deserializing fails.
    /// </summary>
    public static DtoPluginRegistrationInfo Load(IPersistStorage db)
    {
        try
        {
            if (db == null)
            {
                throw new Exception("No storage provided");
            }

            DtoNamedParameter info = db.LoadObject<DtoNamedParameter>(PLUGIN_OBJ_ID);
            if (info?.Value != null)
            {
                DtoPluginRegistrationInfo regInfo = JsonSerializationHelper.FromJson<DtoPluginRegistrationInfo>(info.Value);
                try
                {
                   // A decryption failure is logged but not rethrown, so the deserialized record
                   // is still returned with its properties in their stored form.
                   CryptoHelper.DecryptProperties<DtoPluginRegistrationInfo>(ref regInfo, secureData.InitVector, secureData.PassPhrase);
                }
                catch (Exception e)
                {
                    Log.Error($"Decrypt data failed. Error: {e.Message}");
                    Log.Debug($"StackTrace: {e.StackTrace}");
                }

                return regInfo;
            }
        }
        catch (Exception exception)
        {
            Log.Error($"Failed to get plugin setup data from storage. Error: {exception.Message}");
        }

        return null;
    }

    /// <summary>
    /// Returns true once SaveObject completes without throwing. A null db or info, or an encryption
    /// failure, returns false and nothing is written.
    /// </summary>
    public static Boolean Save(DtoPluginRegistrationInfo info, IPersistStorage db)
    {
        try
        {
            if (db == null)
            {
                throw new Exception("No storage provided");
            }

            if (info == null)
            {
                throw new Exception("No plugin setup data provided");
            }

            try
            {
                 CryptoHelper.EncryptProperties<DtoPluginRegistrationInfo>(ref info, secureData.InitVector, secureData.PassPhrase);
            }
            catch (Exception e)
            {
                Log.Error($"Encrypt data failed. Error: {e.Message}");
                Log.Debug($"StackTrace: {e.StackTrace}");
                // Rethrown so the outer catch returns false before any JSON is written.
                throw;
            }

            DtoNamedParameter dbInfo = new DtoNamedParameter(PLUGIN_OBJ_ID, JsonSerializationHelper.ToJson(info));
            db.SaveObject(dbInfo);

            return true;
        }
        catch (Exception exception)
        {
            Log.Error($"Failed to save plugin setup data to storage. Error: {exception.Message}");
        }

        return false;
    }

    /// <summary>
    /// Returns true when RemoveObject completes without throwing, and false for a null db or any
    /// storage error.
    /// </summary>
    public static Boolean Remove(IPersistStorage db)
    {
        Log.Info("Removing plugin registration from storage ...");

        try
        {
            if (db == null)
            {
                throw new Exception("No storage provided");
            }

            db.RemoveObject<DtoNamedParameter>(PLUGIN_OBJ_ID);

            return true;
        }
        catch (Exception exception)
        {
            Log.Error($"Failed to remove plugin setup data from storage. Error: {exception.Message}");
        }

        return false;
    }

    #endregion
}
