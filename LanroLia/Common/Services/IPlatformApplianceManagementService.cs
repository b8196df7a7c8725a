/*
 * Tracks the appliance state in memory and reacts to time zone changes. The upgrade call logs and
 * switches the state, and the time zone call refreshes the cached zone and logs it; nothing is
 * stored across restarts.
 */
using LanroLia.Common.Appliance;
using LanroLia.Common.Log;
using NLog;

namespace LanroLia.Common.Services
{
    public interface IPlatformApplianceManagementService
    {
        PlatformApplianceState ApplianceState { get; }

        /// <summary>Puts the appliance into the upgrade mode.</summary>
        void PrepareApplianceForUpgrade();

        /// <summary>Called when the system time zone was changed outside the service.</summary>
        void TimeZoneChangedExternally();
    }

    public sealed class PlatformApplianceManagementService : IPlatformApplianceManagementService
    {
        private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("ApplianceManagement");

        /// <summary>
        /// Starts as Running; nothing in this class sets it back from PreparedForUpgrade.
        /// </summary>
        public PlatformApplianceState ApplianceState { get; private set; } = PlatformApplianceState.Running;

        public void PrepareApplianceForUpgrade()
        {
            Log.Info("Appliance is prepared for upgrade");
            ApplianceState = PlatformApplianceState.PreparedForUpgrade;
        }

        public void TimeZoneChangedExternally()
        {
            // Drops the cached zone data so that TimeZoneInfo.Local is read again and the logged
            // id shows the new zone.
            TimeZoneInfo.ClearCachedData();
            Log.Info($"Time zone changed externally. Local time zone is now '{TimeZoneInfo.Local.Id}'");
        }
    }
}
