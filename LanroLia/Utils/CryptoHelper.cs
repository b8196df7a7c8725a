/*
 * Encrypts and decrypts strings with AES in CBC mode, using a 256-bit key derived by PBKDF2 from a
 * pass phrase, and applies this by reflection to the string properties marked with
 * EncryptedAttribute. Encrypt and Decrypt need the same init vector and pass phrase.
 * EncryptProperties works on a shallow copy and swaps the caller's reference to it.
 * DecryptProperties changes the object in place.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace LanroLia.Utils
{
    /// <summary>AES encryption of the string properties marked with <see cref="EncryptedAttribute" />.</summary>
    public static class CryptoHelper
    {
        private const int KeyIterations = 10000;

        /// <summary>Encrypts the marked properties of a copy of <paramref name="obj" /> and puts the copy in its place.</summary>
        public static void EncryptProperties<T>(ref T obj, byte[] initVector, string passPhrase) where T : class
        {
            if (obj == null)
            {
                return;
            }

            // MemberwiseClone gives a shallow copy, so other references to the original object
            // still see the plain values, and the copy shares every other reference-type member
            // with the original.
            var copy = (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(obj, null);
            foreach (var property in GetMarkedProperties(copy!.GetType()))
            {
                var value = (string)property.GetValue(copy);
                // Null values are left null, while an empty string is still encrypted into one
                // padded block.
                if (value != null)
                {
                    property.SetValue(copy, Encrypt(value, initVector, passPhrase));
                }
            }

            // The caller's reference is replaced only after every marked property has been
            // encrypted, so an exception from Encrypt leaves it pointing at the untouched
            // original.
            obj = copy;
        }

        /// <summary>Decrypts the marked properties of <paramref name="obj" />.</summary>
        public static void DecryptProperties<T>(ref T obj, byte[] initVector, string passPhrase) where T : class
        {
            if (obj == null)
            {
                return;
            }

            // A value that is not base64, or that was encrypted with another key, throws here and
            // leaves the properties handled before it already decrypted.
            foreach (var property in GetMarkedProperties(obj.GetType()))
            {
                var value = (string)property.GetValue(obj);
                if (value != null)
                {
                    property.SetValue(obj, Decrypt(value, initVector, passPhrase));
                }
            }
        }

        public static string Encrypt(string plainText, byte[] initVector, string passPhrase)
        {
            using var aes = CreateAes(initVector, passPhrase);
            var plain = Encoding.UTF8.GetBytes(plainText);
            // EncryptCbc pads to whole 16-byte blocks, so for example 5 bytes of UTF-8 become 16
            // cipher bytes and a 24-character base64 string.
            return Convert.ToBase64String(aes.EncryptCbc(plain, aes.IV));
        }

        public static string Decrypt(string cipherText, byte[] initVector, string passPhrase)
        {
            using var aes = CreateAes(initVector, passPhrase);
            var plain = aes.DecryptCbc(Convert.FromBase64String(cipherText), aes.IV);
            return Encoding.UTF8.GetString(plain);
        }

        private static Aes CreateAes(byte[] initVector, string passPhrase)
        {
            var aes = Aes.Create();
            // The init vector serves both as the PBKDF2 salt and as the IV. The IV setter accepts
            // only 16 bytes, and 10000 SHA-256 rounds yield the 32-byte AES-256 key.
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(passPhrase, initVector, KeyIterations, HashAlgorithmName.SHA256, 32);
            aes.IV = initVector;
            return aes;
        }

        private static IEnumerable<PropertyInfo> GetMarkedProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.PropertyType == typeof(string) && p.CanRead && p.CanWrite
                            && p.GetCustomAttribute<EncryptedAttribute>() != null);
        }
    }
}
