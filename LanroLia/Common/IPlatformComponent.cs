namespace LanroLia.Common
{
    /// <summary>A component bound with <c>PlatformComponents.Bind&lt;T&gt;()</c>: started with the platform and stopped with it.</summary>
    public interface IPlatformComponent
    {
        /// <summary>Unique id of the component (looked up by <c>IPluginsService.LookupPlugin</c>).</summary>
        string Uid { get; }

        /// <summary>Starts the component; returns once it runs.</summary>
        void Start(IPlatform platform);

        /// <summary>Stops the component.</summary>
        void Stop();
    }
}
