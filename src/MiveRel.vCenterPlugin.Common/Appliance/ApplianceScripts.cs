/*
 * Holds script name constants, visible only inside this assembly.
 */
namespace MiveRel.vCenterPlugin.Common.Appliance
{
    internal static class ApplianceScripts
    {
        public const string GetManagementInterfaceConfiguration = "get_mgmt_ip";
    }
}
