/*
 * Calls the local appliance's version 2 account REST API to identify a console user, log in with a
 * token, or renew tokens. Each method builds its own RestClient on the endpoint that
 * ApplianceUtils reports and sends one request. Any exception is logged and turned into a null
 * result, so callers must treat null as failure. LoginParams is the request body for login.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using NLog;
using LanroLia.Common.Log;
using LanroLia.Utils;
using LanroLia.Utils.JsonConverters;
using MiveRel.vCenterPlugin.Common.Appliance;
using RestSharp;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common
{
    [Serializable, DataContract]
    internal class LoginParams
    {
        [Required, DataMember(Name = "userName")]
        public string UserName { get; set; }
        /// <summary>
        /// The password goes through Base64PasswordConverter when it is written as JSON.
        /// </summary>
        [DataType(DataType.Password), JsonConverter(typeof(Base64PasswordConverter)), DataMember(Name = "password")]
        public string Password { get; set; }
        [DataMember(Name = "token")]        
        public string Token { get; set; }
        [DefaultValue(false), DataMember(Name = "autologin")]
        public bool Autologin { get; set; }
    }


    internal class VMCService : IConsoleService
    {
        static readonly ILogger _logger = PlatformLogManager.GetDefaultLogger(nameof(VMCService));

        public Auth.ConsoleUser? WhoAmI(string jwtToken)
        {
            try
            {
                // A new client for each call means no connection or header state is shared between
                // requests.
                var client = new RestSharp.RestClient(new RestSharp.RestClientOptions()
                {
                    BaseUrl = new Uri(ApplianceUtils.REST.LocalApplianceEndpoint())
                });

                // The token goes into the authorization header exactly as passed; no scheme prefix
                // is added here.
                var request = new RestSharp.RestRequest("api/v2/account/whoami").AddHeader("authorization", jwtToken);

                var res = client.Get<Auth.ConsoleUser>(request);
                // A null deserialized body falls through to the shared null return below.
                if (res != null)
                    return res;
            }
            catch (Exception ex)
            {
                _logger.Error($"Console token validation failed! Error ('{ex.Message}')");
            }

            return null;
        }

        public AuthTokens? LoginByToken(string token, string user)
        {
            try
            {
                var client = new RestSharp.RestClient(new RestSharp.RestClientOptions()
                {
                    BaseUrl = new Uri(ApplianceUtils.REST.LocalApplianceEndpoint())
                });

                // Only Token and UserName are set, so Password stays null and Autologin stays
                // false.
                var request = new RestSharp.RestRequest("api/v2/account/login").AddJsonBody(new LoginParams { Token = token, UserName = user });

                return client.Post<AuthTokens>(request);
            }
            catch (Exception ex)
            {
                _logger.Error($"Console login routine failed! Error ('{ex.Message}')");
            }

            return null;
        }

        public AuthTokens? RenewToken(string token, int lifetime = 0)
        {
            try
            {
                var client = new RestSharp.RestClient(new RestSharp.RestClientOptions()
                {
                    BaseUrl = new Uri(ApplianceUtils.REST.LocalApplianceEndpoint())
                });

                // The body is an anonymous object with a single refreshToken property.
                var request = new RestSharp.RestRequest("api/v2/account/renewToken").AddJsonBody(new { refreshToken = token });

                return client.Post<AuthTokens>(request);
            }
            catch (Exception ex)
            {
                _logger.Error($"Console the renew token routine failed! Error ('{ex.Message}')");
            }

            return null;
        }
    }
}
