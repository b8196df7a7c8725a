using LanroLia.Common.Configuration;

namespace LanroLia.Common
{
    /// <summary>The running platform as the components and data services see it.</summary>
    public interface IPlatform
    {
        string AppName { get; }

        string BuildVersion { get; }

        bool IsStubMode { get; }

        PlatformParameters Parameters { get; }

        PlatformServices Services { get; }
    }
}
