using MiveRel.vCenterPlugin.Setup.Rest;

namespace LanroLia.Platform.InterfaceProvider.vCenter;

/// <summary>
/// Run-time configuration of the setup REST provider
/// </summary>
internal static class Configuration
{
    /// <summary>
    /// Whether the provider answers with stub data (the platform runs in stub mode)
    /// </summary>
    public static bool ProvideStubData => SharedDataProvider.Instance.Platform?.IsStubMode == true;
}
