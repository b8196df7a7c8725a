/*
 * Abstract base for REST controllers that read the caller's identity from request headers and log
 * when a route starts and ends. Appliance callers are identified by a certificate fingerprint and
 * a forwarded IP. vCenter callers are identified by a gateway URL and a session ID. Both readers
 * return null when required data is missing, so actions must check the result before using it.
 * Data services come from the injected repository, and the logging helpers take the route template
 * from the action's attribute route.
 */
namespace MiveRel.vCenterPlugin.Common.Controllers
{
    using System.Linq;
    using Microsoft.AspNetCore.Mvc;
    using LanroLia.Common;
    using LanroLia.Common.Data.Model;
    using LanroLia.Common.InterfaceProvider.Rest.Controllers;
    using LanroLia.Common.InterfaceProvider.Rest.DataServices;
    using LanroLia.Common.InterfaceProvider.Rest.Models;
    using MiveRel.vCenter.Utils.DTO;
    using MiveRel.vCenterPlugin.Common.DTO;

    public abstract class VCenterController : RestController
    {
        private readonly IDataServiceRepository _userServicesRepository;

        public VCenterController(IPlatform platform,
                                 IDataServiceRepository repository,
                                 ModelServiceRoot root)
            : base(platform, root)
        {
            _userServicesRepository = repository;
        }

        protected IDataServiceRepository Repository => _userServicesRepository;

        /// <summary>
        /// Resolves a data service of type T from the repository. With no repository it logs the
        /// fact and returns null instead of throwing.
        /// </summary>
        protected T Service<T>() where T : class, IDataService
        {
            if (Repository == null)
                _logger?.Info("Service repository not found");

            return Repository?.GetService<T>();
        }

        /// <summary>
        /// Returns null unless the X-SSL-Cert-Fingerprint and X-Forwarded-For headers are both
        /// present and the fingerprint's first value is non-empty. Only the first value of each
        /// header is used.
        /// </summary>
        protected DtoApplianceAuthentication GetApplianceAuthInfo()
        {
            bool valid = Request.Headers.TryGetValue("X-Forwarded-For", out var ips_str);
            bool cert = Request.Headers.TryGetValue("X-SSL-Cert-Fingerprint", out var certs);

            if (!valid || !cert)
            {
                // A warning is logged only when the fingerprint header arrived without a forwarded
                // IP. A request that lacks the fingerprint header returns null without logging.
                if (cert)
                    _logger.Warn($"Invalid ssl auth provided [from-ip:'{(valid ? ips_str.FirstOrDefault() : "not set")}', " +
                                 $"cert-thumb:'{(cert ? certs.FirstOrDefault() : "not set")}']");
                return null;
            }

            string thumbprint = certs.FirstOrDefault();
            string ip         = ips_str.FirstOrDefault();

            if (string.IsNullOrEmpty(thumbprint))
                return null;

            // An empty IP is tolerated: a request with a non-empty fingerprint and an empty
            // forwarded value still returns a result, and its Ip is empty.
            if (string.IsNullOrEmpty(ip))
                _logger?.Warn("No value 'X-Forwarded-For' passed within request");

            return new DtoApplianceAuthentication
                   {
                       Thumbprint = thumbprint,
                       Ip         = ip
                   };
        }

        /// <summary>
        /// Requires both the vmware-api-gateway-url and vmware-api-session-id headers with
        /// non-empty first values; otherwise it logs and returns null.
        /// </summary>
        protected DtoPluginApiSessionInfo GetVCenterAuthInfo()
        {
            bool gateway    = Request.Headers.TryGetValue("vmware-api-gateway-url", out var gateways);
            bool session_id = Request.Headers.TryGetValue("vmware-api-session-id",  out var session_ids);
            if (!gateway || !session_id)
            {
                _logger?.Warn("No vCenter session data found in request");
                return null;
            }

            string gtw_url = gateways.FirstOrDefault();
            string session = session_ids.FirstOrDefault();

            if (string.IsNullOrEmpty(gtw_url) || string.IsNullOrEmpty(session))
            {
                // The session ID itself is never written to the log. The message shows '***' when
                // a session ID was sent and nothing when it was empty, while the gateway URL is
                // logged as received.
                _logger?.Error($"Invalid vCenter session value passed [session_id:'[{(string.IsNullOrEmpty(session) ? "" : "***")}]', gateway:'{gtw_url}']!");
                return null;
            }

            _logger?.Info($"vCenter session value passed [session_id:'[***]', gateway:'{gtw_url}']");
            return new DtoPluginApiSessionInfo
                   {
                       GatewayUrl = gtw_url,
                       SessionId  = session
                   };
        }

        /// <summary>
        /// Writes an entry line with the attribute route template, which is blank when the action
        /// has no attribute route. A non-empty add_on is appended after '. '.
        /// </summary>
        protected virtual void LogRouteStart(string add_on = null)
        {
            if (!string.IsNullOrEmpty(add_on))
                add_on = ". " + add_on;
            else
                add_on = "";

            _logger?.Info("==> Route '" + ControllerContext.ActionDescriptor?.AttributeRouteInfo?.Template +
                          "' triggered " + add_on);
        }

        protected virtual void LogRouteEnd(string end_result = null)
        {
            if (end_result != null)
                _logger?.Info("<== Route '" + ControllerContext.ActionDescriptor?.AttributeRouteInfo?.Template +
                              "' ended with result: " + end_result);
            else
                _logger?.Info("<== Route '" + ControllerContext.ActionDescriptor?.AttributeRouteInfo?.Template +
                              "' ended");
        }

        /// <summary>
        /// When no add_on is given it logs the status code, so a 404 result logs "Status : '404'".
        /// It then returns the same result, so an action can end with return
        /// LogRouteEnd(NotFound()).
        /// </summary>
        protected virtual IActionResult LogRouteEnd(StatusCodeResult result, string add_on = null)
        {
            LogRouteEnd(add_on ?? $"Status : '{result.StatusCode}'");

            // returned value, just for convenience
            return result;
        }
    }
}
