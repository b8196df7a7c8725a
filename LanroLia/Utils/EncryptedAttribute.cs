namespace LanroLia.Utils
{
    /// <summary>Marks a string property that <see cref="CryptoHelper" /> encrypts before storing and decrypts after loading.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EncryptedAttribute : Attribute
    {
    }
}
