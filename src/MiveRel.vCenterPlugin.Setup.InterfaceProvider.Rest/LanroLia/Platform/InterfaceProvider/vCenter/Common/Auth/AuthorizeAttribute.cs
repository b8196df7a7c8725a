/*
 * Returns 401 for requests to marked controllers or actions, unless the action carries this
 * namespace's AllowAnonymousAttribute or the request already holds a console user in its Items.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using NLog;
using LanroLia.Common.Log;
using LanroLia.Platform.InterfaceProvider.vCenter.Helpers;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc.Filters;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    class AuthorizeAttribute : Attribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            // Only this namespace's AllowAnonymousAttribute counts here.
            var anonymousAttr = context.ActionDescriptor.EndpointMetadata.OfType<AllowAnonymousAttribute>();
            if (anonymousAttr.Any())
            {
                return;
            }
            // A missing key, or a value of any type other than ConsoleUser, falls through to the
            // 401.
            if (context.HttpContext.Items.TryGetValue("x-cvm-user", out var user) && user != null && user is Auth.ConsoleUser)
            {
                return;
            };

            // Setting Result short-circuits the pipeline, so the action never runs.
            context.Result = new Microsoft.AspNetCore.Mvc.StatusCodeResult(401);
        }

    }

    [AttributeUsage(AttributeTargets.Method)]
    public class AllowAnonymousAttribute : Attribute
    {
    }
}
