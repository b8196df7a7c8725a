/*
 * Startup base class that a provider's configurator derives from. ConfigureServices registers the
 * platform, the settings and the repository, then calls the overridable hooks for MVC, data
 * services and components. It also builds one shared models mapper and adds CORS and Swagger
 * generation when they are switched on. Configure assembles the middleware pipeline in a fixed
 * order that ends with the controller endpoints. _platform and _settings must be set before
 * ConfigureServices runs, because both are registered and read there.
 */
using LanroLia.Common.Data.Model.Mapper;
using LanroLia.Common.InterfaceProvider.Rest.Configuration;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json.Serialization;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace LanroLia.Common.InterfaceProvider.Rest
{
    /// <summary>
    /// The ASP.NET Core startup of a REST interface provider: the provider's configurator derives from it
    /// and overrides the steps it needs.
    /// </summary>
    public abstract class WebServiceStarter
    {
        protected IPlatform _platform;
        protected InterfaceProviderRestSettings _settings;
        protected NLog.ILogger _logger;

        protected WebServiceStarter(IConfiguration configuration, NLog.ILogger logger)
        {
            Configuration = configuration;
            _logger = logger;
        }

        protected IConfiguration Configuration { get; }

        public virtual void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton(_platform);
            services.AddSingleton(_settings);
            services.AddSingleton<IDataServiceRepository, DataServiceRepository>();

            ConfigureAspServices(services);
            ConfigureDataServices(services);
            ConfigureComponents(services);

            // One mapper instance is bound by the hook and then registered as a singleton, so
            // every service that takes IModelsMapper sees the same maps.
            var mapper = new ComponentsModelMapper();
            ConfigureModelMappers(mapper, services);
            services.AddSingleton<IModelsMapper>(mapper);

            if (_settings.ConfigureCors)
                services.AddCors(options => options.AddDefaultPolicy(policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));

            if (_settings.Swagger?.IsConfigured == true)
            {
                services.AddSwaggerGen(options =>
                {
                    options.SwaggerDoc("v1", new OpenApiInfo
                    {
                        Title = _settings.ProviderApiName,
                        Version = _settings.ProviderApiVerStr,
                        Description = _settings.ProviderApiDescription,
                        Contact = _settings.Swagger.Contract,
                    });
                    // Using full type names as schema ids keeps types with the same short name in
                    // different namespaces apart.
                    options.CustomSchemaIds(type => type.FullName);
                    // A null file name combines to the folder path itself, which File.Exists
                    // reports as false, so no XML comments are loaded.
                    var xmlDoc = Path.Combine(_settings.LocalPath ?? AppContext.BaseDirectory, _settings.Swagger.ApiFileName ?? "");
                    if (File.Exists(xmlDoc))
                        options.IncludeXmlComments(xmlDoc);
                    SwaggerSetupFilters(options);
                });
                services.AddSwaggerGenNewtonsoftSupport();
            }
        }

        /// <summary>MVC with Newtonsoft JSON (honouring [DataMember] names), serving the controllers of the provider's own assembly only.</summary>
        protected virtual void ConfigureAspServices(IServiceCollection services)
        {
            services.AddControllers()
                .AddNewtonsoftJson(options => options.SerializerSettings.ContractResolver = new DefaultContractResolver())
                .ConfigureApplicationPartManager(manager =>
                {
                    // Clearing the parts keeps out controllers from other loaded assemblies.
                    // GetType() is the derived configurator, so its assembly supplies the
                    // controllers.
                    manager.ApplicationParts.Clear();
                    manager.ApplicationParts.Add(new AssemblyPart(GetType().Assembly));
                });
        }

        protected virtual void ConfigureDataServices(IServiceCollection services)
        {
        }

        protected virtual void ConfigureComponents(IServiceCollection services)
        {
        }

        protected virtual void ConfigureModelMappers(ComponentsModelMapper mapper, IServiceCollection services)
        {
            mapper.BindAllModelMappers();
        }

        protected virtual SwaggerGenOptions SwaggerSetupFilters(SwaggerGenOptions options) => options;

        protected virtual WebConfiguration GetWebConfiguration() => new();

        public virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory, IServiceProvider service)
        {
            if (_settings.UseRequestLogging)
                app.Use(async (context, next) =>
                {
                    await next();
                    _logger?.Info($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
                });

            if (_settings.RedirectToHTTPS)
                app.UseHttpsRedirection();

            if (_settings.UseCsp)
                ConfigureCSP(app);

            // A null configuration or null StaticFiles falls back to default options that serve
            // the web root.
            app.UseStaticFiles(GetWebConfiguration()?.StaticFiles ?? new StaticFileOptions());

            if (_settings.Swagger?.IsConfigured == true)
            {
                app.UseSwagger();
                app.UseSwaggerUI(options => options.SwaggerEndpoint(_settings.Swagger.EndPointPath, _settings.Swagger.EndpointDescription));
            }

            // CORS and the hook middleware sit between UseRouting and UseEndpoints so they see the
            // selected endpoint. Static files and Swagger are answered before routing.
            app.UseRouting();

            if (_settings.ConfigureCors)
                app.UseCors();

            ConfigureMiddleware(app);

            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }

        protected virtual void ConfigureMiddleware(IApplicationBuilder app)
        {
        }

        protected virtual void ConfigureCSP(IApplicationBuilder app)
        {
        }
    }
}
