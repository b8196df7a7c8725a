using LanroLia.DTO;

namespace MiveRel.vCenter.Utils.DTO;

/// <summary>
/// vCenter plugin UI session passed within request headers
/// ('vmware-api-gateway-url', 'vmware-api-session-id')
/// </summary>
public class DtoPluginApiSessionInfo : DtoBase
{
    public string GatewayUrl { get; set; }

    public string SessionId { get; set; }
}
