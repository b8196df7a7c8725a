namespace LanroLia.Common
{
    /// <summary>The component types bound to the platform, created and started in binding order.</summary>
    public sealed class PlatformComponentCollection
    {
        private readonly List<Type> _types = new();

        public PlatformComponentCollection Bind<T>() where T : class, IPlatformComponent
        {
            if (!_types.Contains(typeof(T)))
            {
                _types.Add(typeof(T));
            }

            return this;
        }

        public IReadOnlyList<Type> BoundTypes => _types;
    }
}
