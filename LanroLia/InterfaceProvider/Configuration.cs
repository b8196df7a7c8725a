/*
 * Plain settings objects for a REST provider. InterfaceProviderRestSettings holds the port,
 * version strings, feature switches and nested endpoint and Swagger settings, and WebConfiguration
 * carries the static-file options used to serve the web root.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.OpenApi.Models;

namespace LanroLia.Common.InterfaceProvider.Rest.Configuration
{
    /// <summary>The settings of a REST interface provider.</summary>
    public class InterfaceProviderRestSettings
    {
        public InterfaceProviderRestSettings()
        {
        }

        /// <summary>
        /// Property initializers run before this body, so this replaces the default Swagger
        /// settings. IsConfigured stays false, so Swagger remains off until a caller sets it.
        /// </summary>
        public InterfaceProviderRestSettings(OpenApiContact contact)
        {
            Swagger = new SwaggerSettings { Contract = contact };
        }

        public int API_port { get; set; }
        public string ProviderVerStr { get; set; }
        public string ProviderApiVerStr { get; set; }
        public string ProviderApiName { get; set; }
        public string ProviderApiDescription { get; set; }
        public string ProviderTermsOfService { get; set; }
        public string LocalPath { get; set; }
        public bool RedirectToHTTPS { get; set; }
        public bool ConfigureIdentity { get; set; }
        public bool ConfigureCors { get; set; }
        public bool UseRequestLogging { get; set; }
        /// <summary>
        /// This is the only switch that is on by default; the other booleans start false.
        /// </summary>
        public bool UseCsp { get; set; } = true;
        /// <summary>
        /// InterfaceProviderRest.Start treats a null endpoint like UseLocalHost true and binds to
        /// localhost.
        /// </summary>
        public InterfaceEndpoint API_Endpoint { get; set; } = new();
        public SwaggerSettings Swagger { get; set; } = new();

        public class InterfaceEndpoint
        {
            public bool UseLocalHost { get; set; }
        }
    }

    public class SwaggerSettings
    {
        public bool IsConfigured { get; set; }
        public OpenApiContact Contract { get; set; }
        public string ApiFileName { get; set; }
        public string EndPointPath { get; set; }
        public string EndpointDescription { get; set; }
    }

    /// <summary>How a provider serves its web root.</summary>
    public class WebConfiguration
    {
        public StaticFileOptions StaticFiles { get; set; }
    }
}
