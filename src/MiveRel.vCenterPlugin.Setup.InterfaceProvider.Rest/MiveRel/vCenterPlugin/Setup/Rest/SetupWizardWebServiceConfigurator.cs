/*
 * ASP.NET Core startup for the plugin setup REST service, built on WebServiceStarter by overriding
 * its hooks. The constructor takes the platform and settings that
 * VCenterSetupInterfaceProvider.LoadSettings placed in SharedDataProvider. The platform's stub
 * flag then decides whether the JWT console authenticator runs and whether file-based stub data is
 * registered. The remaining hooks add controllers and the console user services, a content
 * security policy, the data services, a component adapter, AutoMapper mappings and static file
 * options.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using LanroLia.Common;
using LanroLia.Common.Data.Model.Mapper;
using LanroLia.Common.InterfaceProvider.Rest;
using LanroLia.Common.InterfaceProvider.Rest.Components;
using LanroLia.Common.InterfaceProvider.Rest.Configuration;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.InterfaceProvider.Rest.Extensions;
using LanroLia.Common.InterfaceProvider.Rest.Middleware;
using LanroLia.Common.Log.Extenssions;
using LanroLia.Common.Storage;
using LanroLia.Platform.InterfaceProvider.vCenter.Common;
using LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices.Distributed;
using MiveRel.vCenterPlugin.Setup.Rest.Mappers;

namespace MiveRel.vCenterPlugin.Setup.Rest
{
    internal class SetupWizardWebServiceConfigurator : WebServiceStarter
    {
        private readonly bool IsStubMode;

        public SetupWizardWebServiceConfigurator(IConfiguration configuration) : base(configuration,
            LanroLia.Common.Log.PlatformLogManager.GetDefaultLogger("vCenterPlugin.Setup.Rest:Config.Setup"))
        {
            // These values are null unless LoadSettings ran before the host created this startup
            // object, and _platform is dereferenced right after.
            _platform = SharedDataProvider.Instance.Platform;
            _settings = SharedDataProvider.Instance.Settings;

            // The flag is read once, so a later change on the platform has no effect on this
            // instance.
            IsStubMode = _platform.IsStubMode;
        }
        protected override void ConfigureMiddleware(IApplicationBuilder app)
        {
            // Always calls the parent first!
            base.ConfigureMiddleware(app);

            // In stub mode the authenticator is not added, so no request gets an "x-cvm-user" item
            // from it.
            if (!this.IsStubMode) app.UseMiddleware<JwtConsoleAuthenticator>();
        }

        protected override void ConfigureAspServices(IServiceCollection services)
        {
            base.ConfigureAspServices(services);

            // With this option an empty request body binds as null instead of adding a model-state
            // error.
            services.AddControllers(options => options.AllowEmptyInputInBodyModelBinding = true);

            // Both registrations are singletons, so one ConsoleUserService wraps one VMCService
            // for the life of the service. JwtConsoleAuthenticator receives this IUserService on
            // each request.
            services.AddSingleton<IUserService, ConsoleUserService>();
            services.AddSingleton<IConsoleService, VMCService>();
        }

        protected override void ConfigureCSP(IApplicationBuilder app)
        {
            // The policy allows any source for the default, script, style, font, image and media
            // directives. It also adds inline and eval permission for scripts, inline permission
            // for styles, images and media, and data: URIs for images.
            app.UseCsp(
            builder =>
            {
                builder.Defaults.AllowAny();
                builder.Scripts.AllowAny()
                        .AllowUnsafeScriptEval()
                        .AllowUnsafeInline();

                builder.Styles.AllowAny()
                        .AllowUnsafeInline();

                builder.Fonts.AllowAny();

                builder.Images.AllowAny()
                        .AllowUnsafeInline()
                        .SetSchemaDATA();

                builder.Media.AllowAny()
                        .AllowUnsafeInline();
            });
        }

        protected override void ConfigureDataServices(IServiceCollection services)
        {
            _logger?.WithContext().Bind("is_stub_mode", IsStubMode).Info("Configure data services");

            // In stub mode responses come from files in StubDataFolder. The four data services
            // below are registered in both modes.
            if (IsStubMode)
            {
                services.UseFileBasedStubData(StubDataFolder);
            }

            services.RegisterDataService<ILogDataService, LogDataService>()
                    .RegisterDataService<IPlatformTaskService, PlatformTaskService>()
                    .RegisterDataService<IPluginSetupService, PluginSetupService>()
                    .RegisterDataService<IAuthService, AuthService>();

        }

        protected override void ConfigureComponents(IServiceCollection services)
        {
            services.RegisterComponent<PlatformComponentAdapter>();
        }

        protected override void ConfigureModelMappers(ComponentsModelMapper mapper, IServiceCollection services)
        {
            // Binds the library's own model mappers first, then adds an AutoMapper configuration
            // built from AutoMapperProfile.
            mapper.BindAllModelMappers()
                .BindAutoMappers(
                    new AutoMapper.MapperConfiguration(
                        cfg => { cfg.AddProfile(new AutoMapperProfile()); }));
        }
        protected override Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions SwaggerSetupFilters(Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions options)
        {
            // Keeps the inherited filters unchanged and returns the same options object it was
            // given.
            base.SwaggerSetupFilters(options);

            return options;
        }
        protected override WebConfiguration GetWebConfiguration()
        {
            // Uses default StaticFileOptions; the web root itself is set by
            // VCenterSetupInterfaceProvider through UseWebRoot.
            StaticFileOptions staticFilesOptions = new StaticFileOptions();
            return new WebConfiguration
            {
                StaticFiles = staticFilesOptions
            };
        }

        /// <summary>
        /// Folder name handed to UseFileBasedStubData when in stub mode.
        /// </summary>
        private const string StubDataFolder = "plugin-setup-rest-stub-responses";
    }
}
