/*
 * Opens a vCenter REST session with Basic credentials and keeps the returned session id together
 * with the vCenter host. A 401 answer becomes a NOT_AUTHORIZED VCenterException. Any other
 * failure, including a missing session id, is wrapped as SERVER_NOT_AVAILABLE. The stored id and
 * host are later used to query the vCenter TLS thumbprint.
 */
using System.Net;
using System.Net.Security;
using System.Text;
using RestSharp;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.Log;
using LanroLia.Utils.Extensions;
using MiveRel.vCenter.Utils.Models;

namespace MiveRel.vCenter.Utils.Sessions;

/// <summary>
/// vCenter REST API session
/// </summary>
public sealed class VCenterRestSession : VCenterSession
{
    private static readonly NLog.ILogger Log = PlatformLogManager.GetDefaultLogger("VCenter");

    public string VCenterHost { get; }

    public string SessionId { get; }

    /// <summary>
    /// Private so that instances come only from ConnectByCreds, which guarantees a non-empty
    /// session id.
    /// </summary>
    private VCenterRestSession(string vCenterHost, string sessionId)
    {
        VCenterHost = vCenterHost;
        SessionId = sessionId;
    }

    /// <summary>
    /// Open vCenter REST session by credentials
    /// </summary>
    /// <exception cref="VCenterException"></exception>
    public static VCenterRestSession ConnectByCreds(VCenterCredentials creds)
    {
        // Null address or login is logged as "undefined" and does not stop the attempt.
        Log.Info($"Open vCenter REST session '{creds.Ip ?? "undefined"}' as '{creds.Login ?? "undefined"}'");

        try
        {
            RestRequest request = new RestRequest(VCenterUtils.REST.V67.CREATE_SESSION, Method.Post);
            request.AddHeader(VCenterUtils.REST.Attributes.ACCEPT, "application/json");
            // Basic scheme: Base64 of UTF-8 "login:password". For example, login "u" and password
            // "p" encode "u:p". A null login or password interpolates as an empty string.
            request.AddHeader("Authorization",
                "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{creds.Login}:{creds.Password}")));

            RestClient client =
                new RestClient(
                    new RestClientOptions()
                    {
                        BaseUrl = new Uri(VCenterUtils.REST.Endpoint(creds.Ip)),
                        RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
                    });

            // Synchronous call; the thread blocks until vCenter answers or the request fails.
            RestResponse response = client.Execute(request);
            if (!response.IsSuccessful)
            {
                // 401 is the only status mapped to NOT_AUTHORIZED; it is rethrown unchanged by the
                // first catch below.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new VCenterException(ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED, VCenterUtils.REST.ERR.NOAUTH);
                }

                // Any other failure falls to the general catch. When RestSharp gives no error
                // message, the status code is used as the text.
                throw new Exception(response.ErrorMessage ?? $"Status code '{response.StatusCode}'");
            }

            // The body is the '{"value": "<id>"}' envelope; an empty or unparsable body leaves
            // sessionId null.
            string sessionId = response.GetResult<VCenterValueObject<string>>()?.Value;
            if (string.IsNullOrEmpty(sessionId))
            {
                throw new Exception("No session id received");
            }

            // The host kept is the address the session was opened against, so later calls go to
            // the same vCenter.
            return new VCenterRestSession(creds.Ip, sessionId);
        }
        catch (VCenterException)
        {
            // Kept separate from the general catch so that the NOT_AUTHORIZED code is not replaced
            // by SERVER_NOT_AVAILABLE.
            throw;
        }
        catch (Exception exception)
        {
            // Network, TLS, parsing and missing-id errors all become SERVER_NOT_AVAILABLE, with
            // the original message appended.
            throw new VCenterException(ErrorModel.ErrorCodeEnum.SERVER_NOT_AVAILABLE,
                $"{VCenterUtils.REST.ERR.UNAVAILABLE}. Error: {exception.Message}");
        }
    }

    /// <summary>
    /// vCenter TLS certificate thumbprint
    /// </summary>
    /// <exception cref="VCenterException"></exception>
    public string GetVCenterCertificateThumbprint() =>
        VCenterUtils.GetVCenterCertificateThumbprint(SessionId, VCenterHost);
}
