namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;

/// <summary>
/// Pair of Access and Refresh tokens
/// </summary>
public interface IAuthTokens
{
    string Access { get; set; }

    string Renew { get; set; }
}
