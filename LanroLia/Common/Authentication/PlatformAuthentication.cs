using LanroLia.Common.Authentication.Identity.Stores;
using LanroLia.Common.Configuration;
using LanroLia.Common.Services;

namespace LanroLia.Common.Authentication.Identity.Stores
{
    /// <summary>Store of the platform users.</summary>
    public interface IPlatformUserStore
    {
    }
}

namespace LanroLia.Common.Authentication.Identity
{
    /// <summary>User store kept in memory while the service runs.</summary>
    public class UserRuntimeStore : IPlatformUserStore
    {
    }
}

namespace LanroLia.Common.Authentication
{
    /// <summary>Authorization that depends on the platform's user store.</summary>
    public sealed class PlatformAuthorizationService : IAuthorizationService
    {
        private readonly IPlatformUserStore _userStore;
        private IServiceProvider _services;

        public PlatformAuthorizationService(IPlatformUserStore userStore)
        {
            _userStore = userStore;
        }

        public void Initialize(IServiceProvider services)
        {
            _services = services;
        }
    }
}

namespace LanroLia.Common.Authentication.Extenssions
{
    public static class AuthenticationExtensions
    {
        /// <summary>Serves <see cref="IAuthorizationService" /> backed by the registered <see cref="IPlatformUserStore" />.</summary>
        public static IPlatformConfiguration UsePlatformDependentAuthentication(this IPlatformConfiguration cfg)
        {
            cfg.RegisterService<IAuthorizationService>(c =>
                new PlatformAuthorizationService((c as IPlatform)?.Services.GetService<IPlatformUserStore>()));
            return cfg;
        }
    }
}
