/*
 * Provides static helpers around vCenter: SOAP and REST endpoint paths, opening and releasing
 * VimClient connections, choosing a plugin UI URL by version, fetching the TLS thumbprint over
 * REST, parsing version text, and reading the instance UUID. Connection and transport failures are
 * turned into VCenterException with SERVER_NOT_AVAILABLE, and HTTP 401 becomes NOT_AUTHORIZED.
 * Helpers that open their own client or session for a single read release it in a finally block,
 * so callers receive only the result.
 */
using NLog;
using RestSharp;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.Log;
using LanroLia.Utils.Extensions;
using MiveRel.vCenter.Utils.Extensions;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenter.Utils.Sessions;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using VMware.Vim;
using Version = System.Version;

namespace MiveRel.vCenter.Utils;

public static class VCenterUtils
{
	#region VIM_ACCESS

	private static readonly NLog.ILogger Log = PlatformLogManager.GetDefaultLogger("VCenter");

	public static class API
	{
		/// <summary>
		/// SOAP SDK URL passed to VimClientImpl.Connect.
		/// </summary>
		public static String Endpoint(String addr) => $"https://{addr}/sdk";
	}

	/// <summary>
	/// Lets callers adjust the VimClientImpl after ConnectVCenter sets its defaults but before it
	/// connects. A null action makes Bind a no-op.
	/// </summary>
	public class VimClientImplBinder
	{
		private readonly Action<VimClientImpl> _bindAction;

		public VimClientImplBinder(Action<VimClientImpl> bindAction)
		{
			_bindAction = bindAction;
		}

		public void Bind(VimClientImpl cfg)
		{
			if (_bindAction == null)
			{
				return;
			}
			_bindAction(cfg);
		}
	}

	#endregion
	
	#region REST_ACCESS

	public static class REST
	{
		public const String CLONE_TICKET = "/vcenter/session/clone-ticket";
		public const String APPLIANCE_VERSION = "/rest/appliance/system/version";

		public static String Endpoint(String addr) => $"https://{addr}";

		public sealed class V67
		{
			public const String CREATE_SESSION = "/rest/com/vmware/cis/session";
			public const String GET_TLS_CERT_INFO = "/rest/vcenter/certificate-management/vcenter/tls";
		}

		public sealed class V7
		{
			public const String CREATE_SESSION = "/api/session";
		}

		public sealed class ERR
		{
			public const String NOAUTH = "Authentication failed";
			public const String UNAVAILABLE = "vCenter connection failed";
			public const String NO_RIGHTS = "Insufficient access rights";
		}

		public static class Attributes
		{
			public const String GATEWAY = "vmware-api-gateway-url";
			public const String SESSION_ID = "vmware-api-session-id";
			public const String ACCEPT = "Accept";
		}
	}

	#endregion

	/// <summary>
	/// Builds plugin home-view URLs for each vCenter UI layout. The 7.0.3-style layout prefixes the
	/// view id with "VC~". A null applianceId leaves the appliance query value empty.
	/// </summary>
	protected static class PLUGINURL
	{
		public static String vCenter67(String vCenterEndpoint, String pluginUID, String sessionId = null)
		{
			return $"https://{vCenterEndpoint}/ui/#?extensionId={pluginUID}~HOME_VIEW~~HOME_VIEW";
		}

		public static String vCenter7(String vCenterEndpoint, String pluginUID, String applianceId = null, String sessionId = null)
		{
			return $"https://{vCenterEndpoint}/ui/app/plugin/{pluginUID}/{pluginUID}~HOME_VIEW~~HOME_VIEW?appliance={applianceId ?? ""}";
		}

		public static String vCenter703(String vCenterEndpoint, String pluginUID, String applianceId = null, String sessionId = null)
		{
			return $"https://{vCenterEndpoint}/ui/app/plugin/{pluginUID}/VC~{pluginUID}~HOME_VIEW~~HOME_VIEW?appliance={applianceId ?? ""}";
		}
	}

	/// <summary>
	/// For example, "6.7.0" or unparsable text selects vCenter67. "7.0.2" selects vCenter7 (Build
	/// 2). "7.0" also selects vCenter7, because its Build is -1. "7.0.3" selects vCenter703 (Build
	/// 3 &gt; 2), as do "7.1" and "8.0".
	/// </summary>
	public static String BuildPluginUrlWithinVCenter(String vCenterVersionTxt, String vCenterIp, String pluginUID, String applianceId = null)
	{
		Version version = ParseVersion(vCenterVersionTxt);
		if (version == null || version.Major < 7)
		{
			return PLUGINURL.vCenter67(vCenterIp, pluginUID);
		}

		if (version.Major == 7)
		{
			if (version.Minor > 0)
			{
				return PLUGINURL.vCenter703(vCenterIp, pluginUID, applianceId);	
			}
			else
			{
				if (version.Build > 2)
				{
					return PLUGINURL.vCenter703(vCenterIp, pluginUID, applianceId);	
				}
				
				return PLUGINURL.vCenter7(vCenterIp, pluginUID, applianceId);	
			}
		}
			
		return PLUGINURL.vCenter703(vCenterIp, pluginUID, applianceId);
	}

	/// <summary>
	/// GETs the TLS certificate info using the given session id. A 401 becomes NOT_AUTHORIZED, and
	/// a missing thumbprint throws a VCenterException. Other transport or HTTP failures become
	/// SERVER_NOT_AVAILABLE. The thumbprint is returned in colon-separated form.
	/// </summary>
	public static String GetVCenterCertificateThumbprint(String session_id, String ip)
	{
		try
		{
			RestRequest request = new RestRequest(REST.V67.GET_TLS_CERT_INFO);
			request.AddHeader(REST.Attributes.SESSION_ID, session_id);
			request.AddHeader(REST.Attributes.ACCEPT, "application/json");
			
			RestClient client =
				new RestClient(
					new RestClientOptions() {
						BaseUrl = new Uri(REST.Endpoint(ip)),
						RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
						{
							// Accepts the vCenter certificate only when .NET reports no SSL policy
							// errors.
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

			VCenterValueObject<VCenterCertificateInfo> info = response.GetResult<VCenterValueObject<VCenterCertificateInfo>>();
			if (String.IsNullOrEmpty(info?.Value?.Thumbprint))
			{
				throw new VCenterException("Failed getting vCenter certificate.");
			}	
			
			return FormatThumbprint(info?.Value?.Thumbprint);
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

	/// <summary>
	/// Reads About from the session's cached ServiceContent without another connection. Returns
	/// null, with an error log, when that is missing.
	/// </summary>
	public static AboutInfo GetVCenterInfo(VCenterApiSession session)
	{
		if (session == null)
		{
			throw new ArgumentNullException("Invalid session passed");
		}
		
		AboutInfo aboutInfo = session.Api?.ServiceContent?.About;
		if (aboutInfo == null)
		{
			Log.Error($"Failed to get vCenter appliance information from session " +
					  $"for user '{session.UserName}' on vCenter '{session.VCenterHost}'");
		}

		return aboutInfo;
	}

	/// <summary>
	/// Opens a temporary session by credentials, reads About, and always disconnects it in finally.
	/// VCenterException passes through unchanged; anything else becomes SERVER_NOT_AVAILABLE.
	/// </summary>
	public static AboutInfo GetVCenterInfo(String vCenterIpOrDns, String login, String pass)
	{
		VCenterApiSession session = null;
		try
		{
			session = VCenterApiSession.ConnectByCreds(vCenterIpOrDns, login, pass);
			return GetVCenterInfo(session);
		}
		catch (VCenterException)
		{
			throw;
		}
		catch (Exception exception)
		{
			throw new VCenterException(ErrorModel.ErrorCodeEnum.SERVER_NOT_AVAILABLE, $"vCenter connection failed. Error: {exception.Message}");
		}
		finally
		{
			session?.Disconnect();
		}
	}

	public static VimClient ConnectVCenter(String vCenterIpOrDns, 
		VimClientImplBinder implBinder = null)
	{
		Log.Info($"Connect to vCenter '{vCenterIpOrDns ?? "undefined"}'");
		
		try
		{
			// Certificate errors are not ignored by default. The binder runs afterwards, so it can
			// change this setting.
			VimClientImpl api = new()
			{
				IgnoreServerCertificateErrors = false
			};

			implBinder?.Bind(api);
			api.Connect(API.Endpoint(vCenterIpOrDns));
			return api;
		}
		catch (Exception exception)
		{
			// Any failure, from the binder or from Connect, surfaces as SERVER_NOT_AVAILABLE with
			// the inner message.
			throw new VCenterException(ErrorModel.ErrorCodeEnum.SERVER_NOT_AVAILABLE,
					$"vCenter connection failed. Error: {exception.Message}");
		}
	}

	/// <summary>
	/// Same as ConnectVCenter without a binder, but returns null instead of throwing.
	/// </summary>
	public static VimClient TryConnectVCenter(String vCenterIpOrDns)
	{
		try
		{
			return ConnectVCenter(vCenterIpOrDns);
		}
		catch { }

		return null;
	}

	/// <summary>
	/// Calls Disconnect only when ServiceContent is present. A null client or missing content is
	/// just logged, and any error is logged as a warning, so this method never throws.
	/// </summary>
	public static void DisposeVCenterClient(VimClient vimClient)
	{
		try
		{
			Log.Info($"Disconnect vCenter session");
			if (vimClient == null)
			{
				Log.Info($"vCenter session is already disconnected! Session is 'null'");
			}
			if (vimClient?.ServiceContent != null)
			{
				vimClient?.Disconnect();
			}
			else
			{
				Log.Info($"vCenter session is already disconnected! Service content is undefined within session");
			}
		}
		catch (Exception exception)
		{
			Log.Warn($"Failed to disconnect vCenter session. Error ('{exception.Message}')");
		}
	}

	public static List<HostSystem> SelectHosts(String moObjectId, VimClient client)
	{
		try
		{
			if (!String.IsNullOrEmpty(moObjectId))
			{
				#region FETCH_STANDALONE_ENTRY

				ManagedObjectReference idObj = new ManagedObjectReference(moObjectId.Replace("urn:vmomi:", ""));
				String[] idElements = moObjectId.Split(':');
				String clusterId = idElements.ElementAt(3);
				String parentObjId = idElements.ElementAt(4);

				NameValueCollection filter = new NameValueCollection();
				filter.Add("parent", parentObjId);

				client.FindEntityViews(typeof(HostSystem), null, null, null);
				client.FindEntityViews(typeof(HostSystem), null, filter, null);

				#endregion
			}
		}
		catch (Exception exception)
		{

		}

		return new List<HostSystem>();
	}

	#region VERSION_CONTROL

	/// <summary>
	/// When the third character is not ':', the text is split into two-character pairs joined by
	/// colons; for example, "AABBCC" becomes "AA:BB:CC". With an odd length the last character is
	/// dropped: "AABBC" becomes "AA:BB". Text already containing a colon at that position is
	/// returned unchanged.
	/// </summary>
	public static String FormatThumbprint(String flatThumbprint)
	{
		if (!String.IsNullOrEmpty(flatThumbprint) && flatThumbprint[2] != ':')
		{
			IEnumerable<string> split = Enumerable.Range(0, flatThumbprint.Length / 2)
				.Select(i => new string(flatThumbprint.Skip(i * 2).Take(2).ToArray()));

			flatThumbprint = String.Join(':', split);
		}

		return flatThumbprint;
	}

	/// <summary>
	/// Trims the text, strips non-digit characters from both ends, then uses Version.TryParse. For
	/// example, "v7.0.3 build" becomes "7.0.3". It returns null for empty text, for text without
	/// digits, or for a single number such as "7", which Version rejects.
	/// </summary>
	public static Version ParseVersion(String txt)
	{
		if (String.IsNullOrEmpty(txt))
		{
			return null;
		}
		
		txt = txt.Trim();
		
		List<char> cuts = txt.ToCharArray().ToList();
		while (cuts.Count > 0)
		{
			if ("0123456789".IndexOf(cuts[0]) >= 0)
			{
				break;
			}
			cuts.RemoveAt(0);
		}
		while (cuts.Count > 0)
		{
			if ("0123456789".IndexOf(cuts[^1]) >= 0)
			{
				break;
			}
			cuts.RemoveAt(cuts.Count - 1);
		}

		if (cuts.Count == 0)
		{
			return null;
		}
		
		if (!Version.TryParse(cuts.ToArray(), out Version ver))
		{
			return null;
		}

		return ver;
	}

	/// <summary>
	/// Falls back to parsing defaultVer, so the result is still null if both strings are
	/// unparsable.
	/// </summary>
	public static Version ParseVersionOrDefault(String txt, String defaultVer)
	{
		Version txtVer = ParseVersion(txt);
		if (txtVer != null)
		{
			return txtVer;
		}
		else
		{
			return ParseVersion(defaultVer);
		}
	}

	#endregion

	public static String GetVCenterGUID(VimClient vimClient)
	{
		// Throws if the client, its ServiceContent or About is null.
		return vimClient.ServiceContent.About.InstanceUuid;
	}

	/// <summary>
	/// Opens a client only to read the UUID, returns null with an error log on any failure, and
	/// disposes the client in finally. DisposeVCenterClient also tolerates a null client.
	/// </summary>
	public static String GetVCenterGUID(VCenterCredentials vCenterCreds)
	{
		VimClient vimClient = null;
		try
		{
			vimClient = ConnectVCenter(vCenterCreds.Ip);
			return GetVCenterGUID(vimClient);
		}
		catch (Exception exception)
		{
			Log.Error($"Failed to get vCenter instance UUID. Error ('{exception.Message}')");
			return null;
		}
		finally
		{
			DisposeVCenterClient(vimClient);
		}
	}
}
