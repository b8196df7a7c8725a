/*
 * Two additions to the request pipeline. The stub-data startup filter places middleware ahead of
 * the app's own pipeline; it answers a request with a JSON file from a folder when a file matches
 * the request's path and method, and passes every other request on. The CSP builder collects
 * sources for each directive and drops empty directives. UseCsp computes the resulting
 * Content-Security-Policy header once and sets it on every response.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace LanroLia.Common.InterfaceProvider.Rest.Extensions
{
    public static class StubDataExtensions
    {
        /// <summary>
        /// Stub mode: a request is answered from the JSON file at '{folder}/{path}.json' (or '{folder}/{path}/{method}.json')
        /// when there is one; other requests go on to the controllers.
        /// </summary>
        public static IServiceCollection UseFileBasedStubData(this IServiceCollection services, string folder) =>
            services.AddTransient<IStartupFilter>(_ => new StubDataStartupFilter(Path.GetFullPath(folder)));

        private sealed class StubDataStartupFilter : IStartupFilter
        {
            private readonly string _folder;

            public StubDataStartupFilter(string folder)
            {
                _folder = folder;
            }

            /// <summary>
            /// Adding the middleware before calling next places it ahead of everything the app's
            /// own Configure adds.
            /// </summary>
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                app.Use(async (context, nextMiddleware) =>
                {
                    // Trimming the slashes keeps the request path relative, since Path.Combine
                    // would otherwise discard the folder for a rooted path.
                    var path = context.Request.Path.Value?.Trim('/') ?? "";
                    // The method-specific file is tried first. For example, GET /api/tasks/ looks
                    // for {folder}/api/tasks/get.json, then {folder}/api/tasks.json. The
                    // StartsWith check drops any candidate whose full path leaves the folder.
                    var file = new[]
                    {
                        Path.Combine(_folder, path, context.Request.Method.ToLowerInvariant() + ".json"),
                        Path.Combine(_folder, path + ".json"),
                    }.FirstOrDefault(f => Path.GetFullPath(f).StartsWith(_folder) && File.Exists(f));

                    if (file == null)
                    {
                        await nextMiddleware();
                        return;
                    }
                    context.Response.ContentType = "application/json";
                    await context.Response.SendFileAsync(file);
                });
                next(app);
            };
        }
    }
}

namespace LanroLia.Common.InterfaceProvider.Rest.Middleware
{
    /// <summary>Builds the Content-Security-Policy header.</summary>
    public class CspBuilder
    {
        public CspDirective Defaults { get; } = new("default-src");
        public CspDirective Scripts { get; } = new("script-src");
        public CspDirective Styles { get; } = new("style-src");
        public CspDirective Fonts { get; } = new("font-src");
        public CspDirective Images { get; } = new("img-src");
        public CspDirective Media { get; } = new("media-src");

        /// <summary>
        /// Directives with no sources give null and are left out. For example, if only
        /// Scripts.AllowUnsafeInline() is called, the header is script-src 'unsafe-inline'.
        /// </summary>
        public string Build() =>
            string.Join("; ", new[] { Defaults, Scripts, Styles, Fonts, Images, Media }.Select(d => d.ToString()).Where(d => d != null));
    }

    public class CspDirective
    {
        private readonly string _name;
        private readonly List<string> _sources = new();

        public CspDirective(string name)
        {
            _name = name;
        }

        private CspDirective Add(string source)
        {
            // Adding the same source twice keeps a single copy.
            if (!_sources.Contains(source))
                _sources.Add(source);
            return this;
        }

        public CspDirective AllowAny() => Add("*");
        public CspDirective AllowUnsafeInline() => Add("'unsafe-inline'");
        public CspDirective AllowUnsafeScriptEval() => Add("'unsafe-eval'");
        public CspDirective SetSchemaDATA() => Add("data:");

        public override string ToString() => _sources.Count == 0 ? null : $"{_name} {string.Join(" ", _sources)}";
    }

    public static class CspExtensions
    {
        public static IApplicationBuilder UseCsp(this IApplicationBuilder app, Action<CspBuilder> configure)
        {
            var builder = new CspBuilder();
            configure(builder);
            // The header is built once, when the pipeline is set up, so later changes to the
            // builder never reach responses.
            var header = builder.Build();
            return app.Use(async (context, next) =>
            {
                context.Response.Headers["Content-Security-Policy"] = header;
                await next();
            });
        }
    }
}
