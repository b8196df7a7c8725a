/*
 * Holds the identifiers of a vCenter plugin UI session: its API session id, the vCenter GUID and
 * the API gateway URL. GetSessionTicket exchanges them over REST for a clone ticket, which
 * VCenterApiSession.ConnectByPluginUiSession passes to SessionManager.CloneSession to open a VIM
 * session for the same user. Equality ignores the gateway URL.
 */
using System;
using System.Net;
using System.Net.Security;
using RestSharp;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Utils.Extensions;
using MiveRel.vCenter.Utils.Models;

namespace MiveRel.vCenter.Utils.Sessions
{
	public sealed class VCenterPluginUiSession : VCenterSession
	{
		public readonly String PluginApiSessionId;
		public readonly String VCenterGuid;
		public readonly String ApiGatewayUrl;

		public VCenterPluginUiSession(String pluginSession, String vcGuid, String gtwUrl)
		{
			PluginApiSessionId = pluginSession;
			VCenterGuid = vcGuid;
			ApiGatewayUrl = gtwUrl;
		}

		/// <summary>
		/// Two sessions are equal when both the session id and the vCenter GUID match. A null
		/// PluginApiSessionId or VCenterGuid on this instance throws a NullReferenceException.
		/// </summary>
		public override Boolean Equals(Object obj)
		{
			if (obj is VCenterPluginUiSession)
			{
				VCenterPluginUiSession other = obj as VCenterPluginUiSession;
				if (PluginApiSessionId.Equals(other.PluginApiSessionId) && 
					VCenterGuid.Equals(other.VCenterGuid))
				{
					return true;
				}
			}

			return false;
		}

		public override Int32 GetHashCode()
		{
			// Hashes only the session id, which stays consistent with Equals because equal
			// instances always share that id.
			return PluginApiSessionId.GetHashCode();
		}

		/// <summary>
		/// POSTs the vCenter GUID as JSON to CLONE_TICKET, relative to the gateway URL, with the
		/// session id header. A 401 becomes NOT_AUTHORIZED. Any other failure, including an invalid
		/// gateway URL, becomes SERVER_NOT_AVAILABLE. The result is the Ticket field, or null if
		/// the body does not yield a ticket object.
		/// </summary>
		public String GetSessionTicket()
		{
			try
			{
				RestRequest request = new RestRequest(VCenterUtils.REST.CLONE_TICKET, Method.Post);
				request.AddHeader(VCenterUtils.REST.Attributes.SESSION_ID, PluginApiSessionId);
				request.AddJson(new VCenterGUID() { GUID = VCenterGuid });

				RestClient client =
					new RestClient(
						new RestClientOptions()
						{
							BaseUrl = new Uri(ApiGatewayUrl),
							RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
							{
								// Accepts the gateway certificate only when .NET reports no SSL
								// policy errors.
								return sslPolicyErrors == SslPolicyErrors.None;
							}
						});

				RestResponse response = client.Execute(request);
				if (!response.IsSuccessful)
				{
					if (response.StatusCode == HttpStatusCode.Unauthorized)
					{
						throw new VCenterException(ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED, "Authentication failed");
					}

					throw new Exception();
				}

				return response.GetResult<VCenterSessionTicket>()?.Ticket;
			}
			catch (VCenterException)
			{
				throw;
			}
			catch (Exception exception)
			{
				throw new VCenterException(ErrorModel.ErrorCodeEnum.SERVER_NOT_AVAILABLE, $"vCenter connection failed. Error: {exception.Message}");
			}
			
		}
	}
}
