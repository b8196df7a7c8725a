using VMware.Vim;

namespace MiveRel.vCenter.Utils.Sessions;

public static class VCenterApiSessionExtensions
{
    /// <summary>
    /// Check the session user privileges on the single object
    /// </summary>
    public static bool HasPrivilegesOn(this VCenterApiSession session, string[] privileges, ManagedObjectReference obj) =>
        session.HasPrivilegesOn(privileges, new[] { obj });
}
