/*
 * Defines the three lowercase HBA status strings: online, offline and fault.
 */
namespace LanroLia.Platform.VMware.vCenter
{
    public static class HBAStatus
    {
        public const string Online = "online";
        public const string Offline = "offline";
        public const string Fault = "fault";
    }
}
