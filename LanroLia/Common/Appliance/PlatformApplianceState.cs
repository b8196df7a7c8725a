/*
 * The two appliance states; Running is 0 and so the enum's default.
 */
namespace LanroLia.Common.Appliance
{
    public enum PlatformApplianceState
    {
        Running,
        PreparedForUpgrade
    }
}
