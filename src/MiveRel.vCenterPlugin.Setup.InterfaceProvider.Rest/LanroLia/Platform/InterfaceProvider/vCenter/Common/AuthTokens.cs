using Newtonsoft.Json;

using LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common;

/// <summary>
/// Structure of Authorization Tokens
/// </summary>
[JsonObject(MemberSerialization.OptOut)]
public class AuthTokens : IAuthTokens
{
    /// <summary>
    /// Access Token for connecting
    /// </summary>
    public string Access { get; set; }
    /// <summary>
    /// Refresh Token for renewing
    /// </summary>
    public string Renew { get; set; }

    /// <summary>
    /// Indicator, whether requested token was created in this session
    /// </summary>
    public bool AccessNew { get; set; }

    /// <summary>
    /// Indicator, whether requested token was created in this session
    /// </summary>
    public bool RenewNew { get; set; }

    public string AccessError { get; set; }

    public string RenewError { get; set; }
}
