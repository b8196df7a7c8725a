namespace LanroLia.Common.Configuration
{
    /// <summary>The platform while it is being configured by the application.</summary>
    public interface IPlatformConfiguration
    {
        string AppName { get; }

        string BuildVersion { get; set; }

        bool IsStubMode { get; }

        PlatformParameters Parameters { get; }

        PlatformComponentCollection PlatformComponents { get; }

        /// <summary>Registers a platform service served by <c>IPlatform.Services.GetService&lt;T&gt;()</c>.</summary>
        void RegisterService<T>(Func<IPlatformConfiguration, T> factory) where T : class;
    }
}
