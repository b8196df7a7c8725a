/*
 * Plugs the vCenter plugin into the platform as a REST interface provider. LoadSettings builds the
 * REST settings from the constants in the nested Settings class and stores them, with the
 * platform, in SharedDataProvider. ConfigureAspCore attaches WebServiceConfigurator as the startup
 * class, and its constructor reads those stored values. LoadSettings must therefore have run
 * before the host creates that class.
 */
using Microsoft.AspNetCore.Hosting;
using LanroLia.Common;
using LanroLia.Common.ComponentModel;
using LanroLia.Common.InterfaceProvider.Rest;
using LanroLia.Common.InterfaceProvider.Rest.Configuration;
using LanroLia.Utils;

namespace LanroLia.Platform.InterfaceProvider.vCenter
{
    public class VCenterInterfaceProvider : InterfaceProviderRest
    {
        public const string ProviderUid = "5FBE7941-A530-46B6-A39E-E9FA37FB5483";
        public const string ProviderType = "MiveRel.vCenterPlugin.Rest";
        public const string ProviderName = "vCenter.Plugin.Rest";
        public const string ProviderDescription = "REST provider for vCenter plugin";

        /// <summary>
        /// Registers the provider's identity from the four constants above. The second base
        /// argument is passed as null.
        /// </summary>
        public VCenterInterfaceProvider()
            : base(new ComponentInfo(ProviderUid, ProviderType, ProviderName, ProviderDescription), null)
        {
        }

        /// <summary>
        /// Hands service and pipeline setup to WebServiceConfigurator and serves static files from
        /// the www-plugin-root folder. ASP.NET Core resolves that folder against the content root
        /// because it is relative.
        /// </summary>
        protected override IWebHostBuilder ConfigureAspCore(IWebHostBuilder webHost, InterfaceProviderRestSettings settings)
        {
            return webHost
                .UseStartup<WebServiceConfigurator>()
                .UseWebRoot("www-plugin-root");
        }

        /// <summary>
        /// Stores the platform first and the finished settings last in SharedDataProvider.
        /// WebServiceConfigurator's constructor reads both, so leaving either unset would give it a
        /// null.
        /// </summary>
        protected override InterfaceProviderRestSettings LoadSettings(IPlatform platform)
        {
            /// Store Platform object for later use.
            Singleton<SharedDataProvider>.Instance.Platform = platform;

            //--------------------------------------------------------------
            /// Load provider instance settings
            InterfaceProviderRestSettings settings = new((Microsoft.OpenApi.Models.OpenApiContact)null)
            {
                API_port = Settings.DefaultApiPort,
            };

            // Settings on these lines names the nested class below, so every value copied here is
            // a compile-time constant.
            settings.ProviderVerStr = Settings.ProviderVerStr;
            settings.ProviderApiVerStr = Settings.Api.VerStr;
            settings.ProviderApiName = Settings.Api.ProductName;
            settings.ProviderApiDescription = Settings.Api.Description;
            settings.ProviderTermsOfService = Settings.Api.TermsOfService;

            settings.LocalPath = Settings.GetLocalPath();

            settings.RedirectToHTTPS = false;
            settings.ConfigureIdentity = true;
            settings.ConfigureCors = true;

            settings.UseRequestLogging = true;

            settings.API_Endpoint = new()
            {
                UseLocalHost = true
            };

            settings.Swagger = new()
            {
                IsConfigured = false,
                Contract = Settings.Swagger.SupportContact,
                ApiFileName = Settings.Swagger.ApiFileName,
                EndPointPath = Settings.Swagger.EndPointPath,
                EndpointDescription = Settings.Swagger.EndpointDescription,
            };

            /// Store settings object for later use
            Singleton<SharedDataProvider>.Instance.Settings = settings;

            return settings;
        }

        /// <summary>
        /// Constant values that LoadSettings copies into the REST settings object.
        /// </summary>
        internal class Settings
        {
            #region Common project settings

            /// <summary>
            /// Copied into the settings' API_port.
            /// </summary>
            public const int DefaultApiPort = 5001;
            public const int DefaultApiSslPort = 5043;
            //-------------------------------------------------------------------------------
            public const string ProviderPublicName = "MiveRel vCenter plugin REST";
            public const string ProviderCompanyName = "MiveRel";
            public const string ProviderCompanyEmail = "";
            public const string ProviderCompanyUrl = "";
            public const string ProviderVerStr = "v1.0";

            #endregion Common project settings

            #region Api settings

            internal class Api
            {
                public const string ProductName = "MiveRel vCenter plugin REST API";
                public const string VerStr = "v1.0";
                public const string Description = "REST endpoint for MiveRel vCenter plugin";
                public const string TermsOfService = "None";
            }

            #endregion Api settings

            #region Swagger configuration

            internal class Swagger
            {
                /// <summary>
                /// Static readonly rather than const because OpenApiContact is a class. Every
                /// settings object built by LoadSettings shares this one contact instance.
                /// </summary>
                public static readonly Microsoft.OpenApi.Models.OpenApiContact SupportContact = new()
                {
                    Name = "MiveRel",
                    Email = ""
                };

                public const string ApiFileName = "MiveRel.vCenterPlugin.Api.xml";
                public const string EndPointPath = "v1/swagger.json";
                public const string EndpointDescription = "MiveRel vCenter plugin REST API v1.0";
            }

            #endregion Swagger configuration

            /// <summary>
            /// Turns the assembly's Location into a Uri, reads it back through LocalPath, then
            /// drops the file name. For an assembly at /app/bin/x.dll it returns /app/bin.
            /// </summary>
            internal static string GetLocalPath()
            {
                return System.IO.Path.GetDirectoryName(
                        new System.Uri(System.Reflection.Assembly.GetExecutingAssembly().Location).LocalPath);
            }
        }
    }
}
