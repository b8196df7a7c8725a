/*
 * Exception the platform throws, optionally wrapping the exception that caused it.
 */
namespace LanroLia.Common.Exceptions
{
    public class PlatformException : Exception
    {
        public PlatformException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
