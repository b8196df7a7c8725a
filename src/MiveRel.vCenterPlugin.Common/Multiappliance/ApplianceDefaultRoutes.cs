/*
 * Both console routes hold the same path, "/index.html".
 */
namespace MiveRel.vCenterPlugin.Common.Multiappliance
{
    public static class ApplianceDefaultRoutes
    {
        public const string MANAGEMENT_CONSOLE = "/index.html";
        public const string MULTI_APPLIANCE_CONSOLE = "/index.html";
    }
}
