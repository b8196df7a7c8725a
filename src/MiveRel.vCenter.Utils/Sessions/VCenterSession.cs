namespace MiveRel.vCenter.Utils.Sessions;

/// <summary>
/// Base of the vCenter sessions (API, plugin UI, REST)
/// </summary>
public abstract class VCenterSession
{
}
