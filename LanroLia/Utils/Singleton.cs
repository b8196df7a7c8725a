namespace LanroLia.Utils
{
    /// <summary>One lazily created instance of <typeparamref name="T" /> (which may have a private constructor).</summary>
    public abstract class Singleton<T> where T : class
    {
        private static readonly Lazy<T> _instance =
            new(() => (T)Activator.CreateInstance(typeof(T), nonPublic: true), LazyThreadSafetyMode.ExecutionAndPublication);

        public static T Instance => _instance.Value;
    }
}
