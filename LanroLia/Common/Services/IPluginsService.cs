using LanroLia.Common.ComponentModel;

namespace LanroLia.Common.Services
{
    public interface IPluginsService
    {
        /// <summary>Finds the running platform component of the given id; null when there is none.</summary>
        ComponentUid LookupPlugin(string uid);
    }

    /// <summary>Looks plugins up among the components started by the platform.</summary>
    public sealed class PluginsService : IPluginsService
    {
        private readonly Func<IEnumerable<IPlatformComponent>> _components;

        public PluginsService(Func<IEnumerable<IPlatformComponent>> components)
        {
            _components = components;
        }

        public ComponentUid LookupPlugin(string uid)
        {
            var component = _components()?.FirstOrDefault(c => string.Equals(c.Uid, uid, StringComparison.OrdinalIgnoreCase));
            return component == null ? null : new ComponentUid(component.Uid);
        }
    }
}
