using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LanroLia.Common.IO;
using LanroLia.Common.Log;
using LanroLia.Common.Storage;
using Newtonsoft.Json;

namespace LanroLia.Utils
{
    /// <summary>
    ///     The secret (init vector and pass phrase) of <see cref="CryptoHelper" />, created once and kept in the
    ///     platform data directory so that encrypted data can be read after a restart.
    /// </summary>
    public class SecureData
    {
        private const string FileName = "secure-data.json";

        [JsonProperty("iv")]
        public byte[] InitVector { get; private set; }

        [JsonProperty("passPhrase")]
        public string PassPhrase { get; private set; }

        /// <summary>Loads the secret from the data directory, creating and saving it the first time.</summary>
        public SecureData EnsureCreated()
        {
            var path = Path.Combine(PlatformDirectories.DataDirectory, FileName);
            try
            {
                if (File.Exists(path))
                {
                    var stored = JsonConvert.DeserializeObject<SecureData>(File.ReadAllText(path));
                    if (stored?.InitVector?.Length == 16 && !string.IsNullOrEmpty(stored.PassPhrase))
                    {
                        InitVector = stored.InitVector;
                        PassPhrase = stored.PassPhrase;
                        return this;
                    }
                }

                Generate();
                FileHelper.WriteAllTextAtomic(path, JsonConvert.SerializeObject(this));
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
            catch (Exception e)
            {
                PlatformLogManager.GetDefaultLogger("SecureData")
                    .Error($"Failed to keep secure data in '{path}'; encrypted data will not be readable after a restart. Error: {e.Message}");
                if (InitVector == null)
                {
                    Generate();
                }
            }

            return this;
        }

        private void Generate()
        {
            InitVector = RandomNumberGenerator.GetBytes(16);
            PassPhrase = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }
    }
}
