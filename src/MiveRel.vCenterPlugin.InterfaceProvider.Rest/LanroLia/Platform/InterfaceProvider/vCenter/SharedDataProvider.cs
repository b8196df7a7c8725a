/*
 * Carries the platform and REST settings that VCenterInterfaceProvider.LoadSettings stores and
 * WebServiceConfigurator reads back.
 */
using LanroLia.Common;
using LanroLia.Common.InterfaceProvider.Rest.Configuration;
using LanroLia.Utils;

namespace LanroLia.Platform.InterfaceProvider.vCenter
{
    internal class SharedDataProvider : Singleton<SharedDataProvider>
    {
        public IPlatform Platform { get; set; }
        public InterfaceProviderRestSettings Settings { get; set; }
    }
}
