/*
 * Enumerations naming appliance license feature flags and the two network interface roles,
 * management and data.
 */
namespace MiveRel.vCenterPlugin.Common.Appliance
{
    public enum ApplianceLicenseFlag
    {
        FileServicesAllowed,
        VcenterPluginAllowed,
        BackupRepoAllowed,
        SwVsanAllowed,
        SpdkNvmfAllowed,
    }

    public enum ApplianceNetworkInterfaceType
    {
        Management,
        Data
    }
}
