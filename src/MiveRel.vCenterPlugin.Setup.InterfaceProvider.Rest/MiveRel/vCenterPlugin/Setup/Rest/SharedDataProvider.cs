/*
 * Process-wide singleton through which LoadSettings passes the platform and REST settings to the
 * startup object, which the host constructs by itself.
 */
using LanroLia.Common;
using LanroLia.Common.Configuration;
using LanroLia.Common.InterfaceProvider.Rest.Configuration;

namespace MiveRel.vCenterPlugin.Setup.Rest
{
    internal class SharedDataProvider : LanroLia.Utils.Singleton<SharedDataProvider>
    {
        public IPlatform Platform { get; set; }
        public InterfaceProviderRestSettings Settings { get; set; }
    }
}
