/*
 * Acts as the ASP.NET Core startup class for the vCenter plugin REST provider, filling in the base
 * starter's hooks. The constructor takes the platform and settings from SharedDataProvider, so
 * LoadSettings must have stored them first. Configure runs the base pipeline setup and then
 * re-registers the plugin extension in vCenter with the current version. When the registered
 * certificate thumbprint differs from the local one, it tries to rejoin or take over the appliance
 * cluster. The other overrides set the content security policy, register data services (optionally
 * with stub files), components and mappers, and supply static file settings.
 */
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Models;
using LanroLia.Common.Data.Model.Mapper;
using LanroLia.Common.InterfaceProvider.Rest;
using LanroLia.Common.InterfaceProvider.Rest.Components;
using LanroLia.Common.InterfaceProvider.Rest.Configuration;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.InterfaceProvider.Rest.Extensions;
using LanroLia.Common.InterfaceProvider.Rest.Extensions.SwashbuckleFilters;
using LanroLia.Common.InterfaceProvider.Rest.Middleware;
using LanroLia.Common.InterfaceProvider.Rest.Models;
using LanroLia.Common.Log;
using LanroLia.Common.Log.Extenssions;
using LanroLia.Platform.InterfaceProvider.vCenter.Components;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices.Distributed;
using LanroLia.Platform.InterfaceProvider.vCenter.Mappers;
using LanroLia.Platform.VMware.vCenter;
using LanroLia.Utils;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenterPlugin.Common;
using MiveRel.vCenterPlugin.Common.Multiappliance;
using MiveRel.vCenterPlugin.Common.Plugin;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Threading;

namespace LanroLia.Platform.InterfaceProvider.vCenter
{
    internal class WebServiceConfigurator : WebServiceStarter
    {
        /// <summary>
        /// Read once from the platform in the constructor. It decides whether ConfigureDataServices
        /// adds file-based stub data.
        /// </summary>
        private readonly bool IsStubMode;
        /// <summary>
        /// True when the platform parameters contain a 'use_proxy' entry, whatever its value.
        /// </summary>
        private readonly bool IsProxyEmbedded;
        /// <summary>
        /// Folder name handed to UseFileBasedStubData when the platform runs in stub mode.
        /// </summary>
        private const string StubDataFolder = "plugin-rest-stub-responses";

        public WebServiceConfigurator(IConfiguration configuration)
            : base(configuration, PlatformLogManager.GetDefaultLogger("vCenter.Plugin.Rest:Config"))
        {
            // These inherited fields are filled from SharedDataProvider. If LoadSettings has not
            // stored the platform yet, _platform is null and the next line throws.
            _platform = SharedDataProvider.Instance.Platform;
            _settings = SharedDataProvider.Instance.Settings;

            IsStubMode = _platform.IsStubMode;
            IsProxyEmbedded = _platform.Parameters.Exists("use_proxy");
        }

        public override void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory, IServiceProvider service)
        {
            // The base pipeline is set up before the vCenter work, so the web service is
            // configured even when the update below returns early or fails.
            base.Configure(app, env, loggerFactory, service);

            // Every failure in the update, including connection errors, is logged by the catch
            // below and not rethrown, so startup continues.
            try
            {
                _logger?.Warn("Update plugin version in vCenter... ");
                VCenterConfigurationProvider configProvider = new (_platform);

                _logger.Info("Reading plugin vCenter configuration from local store");

                var config = configProvider.GetConfiguration();

                // Without a stored vCenter configuration there is nothing to update, so Configure
                // ends here after the base setup.
                if (!config.IsConfigured)
                {
                    _logger.Warn("Current plugin has no valid vCenter configuration");
                    return;
                }

                _logger.Info($"vCenter configuration [Host:'{config.Host ?? ""}', GUID:'{config.GUID ?? ""}', " +
                    $"CertThumb:'{config.CertThumbprint ?? ""} ']");

                // Connects with the stored service-user credentials, not with a plugin UI session.
                VCenterExtensionUtils extensionUtils = VCenterExtensionUtils.ConnectToVCenter(
                    config.Host,
                    config.Authentication.User,
                    config.Authentication.Pwd);

                // Re-registers the extension under the application UID with this assembly's
                // version. The returned object supplies the registered server entry compared
                // below.
                var ext = extensionUtils.UpdateExtension(new VCenterExtensionDeploySettings()
                {
                    Id = ApplicationInfoService.ApplicationUID,
                    Version = MiveRel.ProductBuildInfo.AssemblyVersion
                });

                // Local cluster certificate thumbprint, compared with the thumbprint vCenter holds
                // for the first registered server. An extension with no server entries makes that
                // indexing throw, which ends in the catch.
                string currentThumbprint = VCenterPluginUtils.GetPluginCertificateThumbprint(false);

                _logger?.Debug($"Cluster certificate from local appliance '{currentThumbprint}'" +
                    $", installed certificate '{ext.Extension.Server[0].ServerThumbprint}'");

                // If plugin thumbprint is different from compared to current installed
                //  and local cluster certificate found then re-join that cluster as a new cluster
                if (ext.Extension.Server[0].ServerThumbprint != currentThumbprint)
                {
                    _logger?.Warn("Plugin thumbprint is different from current certificate installed! Supposed that new plugin certificate was installed.");
                    _logger?.Info("Request new certificate from active plugin ... ");

                    _logger?.Info("Stopping 'keepalived' service");
                    // The cluster service is reset first, then the thread sleeps 15 seconds so the
                    // cluster role can move off this appliance before the registered server is
                    // contacted. The sleep blocks startup for that time.
                    MultiapplianceUtils.ResetClusterServiceToDefaults();
                    _logger?.Info("Waiting for the 'keepalived' has switched from the current appliance...");
                    Thread.Sleep(TimeSpan.FromSeconds(15.0));

                    var activePluginAddr = new Uri(ext.Extension.Server[0].Url).Host;

                    //Attempt to re-join the cluster using already active plugin, if no active plugin found or some failure then set as cluster master and update extension
                    if (!MultiapplianceUtils.TryReconfigureAsNewCluster(activePluginAddr))
                    {
                        _logger?.Warn("No cluster certificate received! Set current cluster certificate as plugin certificate");
                        // If something bad happened, then set as new cluster master
                        //  and update already installed extension with the new certificate
                        if (MultiapplianceUtils.TryApplyAsNewClusterMaster(activePluginAddr))
                        {
                            // Runs only when this appliance has become cluster master, and
                            // registers the local certificate thumbprint. If both cluster attempts
                            // fail, vCenter keeps the old thumbprint.
                            extensionUtils.UpdateExtension(new VCenterExtensionDeploySettings()
                            {
                                Id = ApplicationInfoService.ApplicationUID,
                                CertThumbprint = VCenterPluginUtils.GetPluginCertificateThumbprint(false)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                _logger?.Error("Failed to update plugin version. Error ('" + ex.Message + "')");
            }
        }

        /// <summary>
        /// Every resource type accepts any source. Scripts also permit eval and inline code, while
        /// styles, images and media also permit inline content.
        /// </summary>
        protected override void ConfigureCSP(IApplicationBuilder app)
        {
            app.UseCsp(builder =>
            {
                //https://www.w3.org/TR/CSP2/
                //https://developer.mozilla.org/en-US/docs/Web/HTTP/CSP
                //https://content-security-policy.com/

                builder.Defaults.AllowAny();
                builder.Scripts.AllowAny()
                    .AllowUnsafeScriptEval()
                    .AllowUnsafeInline();

                builder.Styles.AllowAny()
                    .AllowUnsafeInline(); // thus for inline styles

                builder.Fonts.AllowAny();
                builder.Images.AllowAny()
                    .AllowUnsafeInline() //thus for base64 images/data see SetSchemaDATA()
                    .SetSchemaDATA();
                builder.Media.AllowAny()
                    .AllowUnsafeInline();
            });
        }

        protected override void ConfigureDataServices(IServiceCollection services)
        {
            _logger?.WithContext().Bind("is_stub_mode", IsStubMode).Info("Configure data services");

            // Stub data is added before the data services below, which are registered in both
            // modes.
            if (IsStubMode)
            {
                services.UseFileBasedStubData(StubDataFolder);
            }

            // Initialize vCenter session management
            VCenterSessionService.Instance.Initialize(_platform);

            // The session service was initialized just above, before any data service is
            // registered, so GetSession has a configuration provider before any of these services
            // can call it.
            services
                .RegisterDataService<ILogDataService, LogDataService>()
                .RegisterDataService<IDatastoreService, DatastoreService>()
                .RegisterDataService<IVCenterAuthService, VCenterAuthService>()
                .RegisterDataService<IPluginService, VCenterPluginService>()
                .RegisterDataService<IPlatformTaskService, PlatformTaskService>()
                ;
        }

        protected override void ConfigureComponents(IServiceCollection services)
        {
            // Registers the two components this provider exposes to the host.
            services.RegisterComponent<PlatformComponentAdapter>()
                    .RegisterComponent<VCenterManagementComponent>();
                
        }

        protected override void ConfigureModelMappers(ComponentsModelMapper mapper, IServiceCollection services)
        {
            // Adds all standard model mappers plus an AutoMapper configuration built from
            // AutoMapperProfile, whose constructor runs when AddProfile creates it.
            mapper.BindAllModelMappers()
                .BindAutoMappers(new MapperConfiguration(cfg => { cfg.AddProfile<AutoMapperProfile>(); }));
        }

        protected override SwaggerGenOptions SwaggerSetupFilters(SwaggerGenOptions options)
        {
            // Keeps only the base filters and returns the same options object it was given.
            base.SwaggerSetupFilters(options);
            return options;
        }

        protected override WebConfiguration GetWebConfiguration()
        {
            // An empty StaticFileOptions leaves ASP.NET Core's static file defaults in place.
            StaticFileOptions static_files_config = new()
            {
            };

            return new WebConfiguration()
            {
                StaticFiles = static_files_config
            };
        }
    }
}
