/*
 * Abstract base for model controllers that adds logging of route entry and exit and reads vCenter
 * session headers. Exit logging serializes the action's result to JSON, so the log shows what was
 * returned. The session reader returns null when the gateway URL or session ID header is missing
 * or empty, and the caller decides how to respond.
 */
namespace MiveRel.vCenterPlugin.Common.Controllers
{
    using System;
    using System.Linq;
    using Microsoft.AspNetCore.Mvc;
    using LanroLia.Common;
    using LanroLia.Common.InterfaceProvider.Rest.Controllers;
    using LanroLia.Common.InterfaceProvider.Rest.DataServices;
    using LanroLia.Common.InterfaceProvider.Rest.Models;
    using LanroLia.Utils.Serialization;
    using MiveRel.vCenter.Utils.DTO;

    public abstract class VCenterModelController<TModelService> :
        ModelController<TModelService> where TModelService : IDataService
    {
        public VCenterModelController(IPlatform platform,
                                      IDataServiceRepository repository,
                                      ModelServiceRoot root)
            : base(platform, repository, root)
        {
        }

        /// <summary>
        /// With the default empty add_on nothing is appended. Any other value follows the word
        /// 'triggered' after '. '.
        /// </summary>
        protected virtual void LogRouteStart(string add_on = "")
        {
            if (!string.IsNullOrEmpty(add_on))
                add_on = ". " + add_on;

            _logger?.Info("==> Route '" + ControllerContext.ActionDescriptor?.AttributeRouteInfo?.Template +
                          "' triggered" + add_on);
        }

        /// <summary>
        /// A null result logs a plain end line. Any other value is serialized with ToJsonNew, and a
        /// serialization exception is caught and its message logged instead, so a result that
        /// cannot be serialized does not stop the logging.
        /// </summary>
        protected virtual void LogRouteEnd(object result)
        {
            if (result != null)
            {
                string str;
                try
                {
                    str = result.ToJsonNew();
                }
                catch (Exception e)
                {
                    str = "No valid JSON result representation. Error: " + e.Message;
                }

                _logger?.Info("<== Route '" + ControllerContext.ActionDescriptor?.AttributeRouteInfo?.Template +
                              "' ended with result: " + str);
            }
            else
                _logger?.Info("<== Route '" + ControllerContext.ActionDescriptor?.AttributeRouteInfo?.Template +
                              "' ended");
        }

        /// <summary>
        /// Uses the same header rules as the REST controller base: both headers must be present
        /// with non-empty first values, otherwise it returns null. Failures are logged at info
        /// level, and no header value is written to the log.
        /// </summary>
        protected DtoPluginApiSessionInfo GetVCenterAuthInfo()
        {
            bool gateway    = Request.Headers.TryGetValue("vmware-api-gateway-url", out var gateways);
            bool session_id = Request.Headers.TryGetValue("vmware-api-session-id",  out var session_ids);
            if (!gateway || !session_id)
            {
                _logger?.Info("No vCenter session provided");
                return null;
            }

            string gtw_url = gateways.FirstOrDefault();
            string session = session_ids.FirstOrDefault();

            if (string.IsNullOrEmpty(gtw_url) || string.IsNullOrEmpty(session))
            {
                _logger?.Info("No valid vCenter session provided");
                return null;
            }

            return new DtoPluginApiSessionInfo
                   {
                       GatewayUrl = gtw_url,
                       SessionId  = session
                   };
        }
    }
}
