/*
 * Registers the plugin setup REST interface provider with the platform. The constructor gives the
 * base its uid, type, name and description. LoadSettings builds the REST settings and publishes
 * them, with the platform, in SharedDataProvider. ConfigureAspCore points the web host at
 * SetupWizardWebServiceConfigurator and the setup web root. The nested Settings class holds the
 * constants these values come from.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.OpenApi.Models;
using LanroLia.Common;
using LanroLia.Common.ComponentModel;
using LanroLia.Common.ComponentModel.InterfaceProvider;
using LanroLia.Common.InterfaceProvider.Rest;
using LanroLia.Common.InterfaceProvider.Rest.Configuration;

namespace MiveRel.vCenterPlugin.Setup.Rest
{
    public class VCenterSetupInterfaceProvider : InterfaceProviderRest
    {
        public const string ProviderUid = "EDDCC73B-28CB-45F5-A871-EFD19BED7E2C";
        public const string ProviderType = "MiveRel.vCenterPlugin.Setup.Rest";
        public const string ProviderName = "vCenterPlugin.Setup.Rest";
        public const string ProviderDescription = "REST provider for vCenter plugin setup";

        public VCenterSetupInterfaceProvider() : base(
            new ComponentInfo(
                ProviderUid, ProviderType,
                ProviderName,
                ProviderDescription))
        {
        }

        /// <summary>
        /// Settings in this method names the nested constants class, not the settings parameter.
        /// </summary>
        protected override IWebHostBuilder ConfigureAspCore(IWebHostBuilder webHost, InterfaceProviderRestSettings settings)
        {
            return webHost.UseStartup<SetupWizardWebServiceConfigurator>()
                          .UseWebRoot(Settings.WebService.WebRootFolder);
        }

        protected override InterfaceProviderRestSettings LoadSettings(IPlatform platform)
        {
            // Every value comes from the nested Settings constants or from fixed flags; HTTPS
            // redirection and the CSP flag are off, while identity, CORS and request logging are
            // on.
            InterfaceProviderRestSettings settings = new InterfaceProviderRestSettings
            {
                API_port = Settings.DefaultApiPort,

                ProviderVerStr = Settings.ProviderVerStr,
                ProviderApiVerStr = Settings.Api.VerStr,
                ProviderApiName = Settings.Api.ProductName,
                ProviderApiDescription = Settings.Api.Description,
                ProviderTermsOfService = Settings.Api.TermsOfService,

                LocalPath = Settings.GetLocalPath(),

                RedirectToHTTPS = false,
                ConfigureIdentity = true,
                ConfigureCors = true,
                UseRequestLogging = true,
                UseCsp = false,
                API_Endpoint = new InterfaceProviderRestSettings.InterfaceEndpoint { UseLocalHost = true },
                Swagger = new SwaggerSettings()
                {
                    IsConfigured = true,
                    Contract = Settings.Swagger.SupportContact,
                    ApiFileName = Settings.Swagger.ApiFileName,
                    EndPointPath = Settings.Swagger.EndPointPath,
                    EndpointDescription = Settings.Swagger.EndpointDescription
                },
            };

            // The host builds SetupWizardWebServiceConfigurator itself, and its constructor reads
            // these two properties, so they must be set before that happens. A second LoadSettings
            // call overwrites both.
            SharedDataProvider.Instance.Platform = platform;
            SharedDataProvider.Instance.Settings = settings;

            return settings;
        }

        internal class Settings
        {
            /// <summary>
            /// This port is copied into API_port by LoadSettings.
            /// </summary>
            public const int DefaultApiPort = 5002;
            public const int DefaultApiSslPort = 5044;

            public const string ProviderPublicName = "MiveRel vCenter plugin setup REST";
            public const string ProviderCompanyName = "MiveRel";
            public const string ProviderCompanyEmail = "";
            public const string ProviderCompanyUrl = "";
            public const string ProviderVerStr = "v1.0";

            /// <summary>
            /// The assembly location is turned into a Uri and back through LocalPath, then trimmed
            /// to its directory; for example, C:\app\plugin.dll gives C:\app.
            /// </summary>
            internal static string GetLocalPath()
            {
                return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly()
                                                             .Location).LocalPath);
            }

            internal class WebService
            {
                /// <summary>
                /// Folder name passed to UseWebRoot in ConfigureAspCore.
                /// </summary>
                public const string WebRootFolder = "www-plugin-setup-root";
            }

            internal class Api
            {
                public const string ProductName = "MiveRel vCenter plugin setup REST API";
                public const string VerStr = "v1.0";
                public const string Description = "REST endpoint for MiveRel vCenter plugin setup";
                public const string TermsOfService = "None";
            }

            internal class Swagger
            {
                /// <summary>
                /// The Swagger file name, JSON endpoint path and description are copied into
                /// SwaggerSettings by LoadSettings.
                /// </summary>
                public const string ApiFileName = "MiveRel.vCenterPlugin.Setup.Api.xml";
                public const string EndPointPath = "v1/swagger.json";
                public const string EndpointDescription = "MiveRel vCenter plugin setup REST API v1.0";

                /// <summary>
                /// Static contact object assigned to SwaggerSettings.Contract, with its email taken
                /// from ProviderCompanyEmail.
                /// </summary>
                public static readonly OpenApiContact SupportContact = new OpenApiContact { Name = "MiveRel", Email = Settings.ProviderCompanyEmail };
            }
        }
    }
}
