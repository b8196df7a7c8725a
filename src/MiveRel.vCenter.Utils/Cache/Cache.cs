namespace MiveRel.vCenter.Utils.Cache;

/// <summary>
/// Loads the value of a key missing in the cache
/// </summary>
public abstract class CacheLoader<K, V>
{
    public abstract V Load(K key);
}

/// <summary>
/// Notified when an entry is removed from the cache
/// </summary>
public abstract class CacheRemovalListener<K, V>
{
    public abstract void OnRemoval(CacheNotification<K, V> notification);
}

/// <summary>
/// Removed cache entry
/// </summary>
public class CacheNotification<K, V>
{
    public CacheNotification(K key, V value)
    {
        Key = key;
        Value = value;
    }

    public K Key { get; }

    public V Value { get; }
}

/// <summary>
/// Builds a loading cache
/// </summary>
public class CacheBuilder<K, V>
{
    private TimeSpan? _expireAfterAccess;
    private CacheRemovalListener<K, V> _removalListener;

    /// <summary>
    /// Entries expire when not accessed within the duration
    /// </summary>
    public CacheBuilder<K, V> ExpireAfterAccess(TimeSpan duration)
    {
        _expireAfterAccess = duration;
        return this;
    }

    public CacheBuilder<K, V> SetRemovalHandler(CacheRemovalListener<K, V> listener)
    {
        _removalListener = listener;
        return this;
    }

    public Cache<K, V> Build(CacheLoader<K, V> loader) =>
        new Cache<K, V>(loader, _expireAfterAccess, _removalListener);
}

/// <summary>
/// Loading cache: missing values are loaded by the loader, expired entries are removed on access
/// </summary>
public class Cache<K, V>
{
    private sealed class Entry
    {
        public V Value;
        public DateTime LastAccess;
    }

    private readonly object _lock = new();
    private readonly Dictionary<K, Entry> _entries = new();
    private readonly CacheLoader<K, V> _loader;
    private readonly TimeSpan? _expireAfterAccess;
    private readonly CacheRemovalListener<K, V> _removalListener;

    internal Cache(CacheLoader<K, V> loader, TimeSpan? expireAfterAccess, CacheRemovalListener<K, V> removalListener)
    {
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _expireAfterAccess = expireAfterAccess;
        _removalListener = removalListener;
    }

    /// <summary>
    /// Cached value of the key; loaded when missing or expired. Null values are not cached
    /// </summary>
    public V GetValue(K key)
    {
        List<CacheNotification<K, V>> removed;
        V value;

        lock (_lock)
        {
            removed = RemoveExpired(DateTime.UtcNow);

            if (_entries.TryGetValue(key, out var entry))
            {
                entry.LastAccess = DateTime.UtcNow;
                value = entry.Value;
            }
            else
            {
                value = _loader.Load(key);
                if (value != null)
                {
                    _entries[key] = new Entry { Value = value, LastAccess = DateTime.UtcNow };
                }
            }
        }

        Notify(removed);
        return value;
    }

    private List<CacheNotification<K, V>> RemoveExpired(DateTime now)
    {
        var removed = new List<CacheNotification<K, V>>();
        if (_expireAfterAccess == null)
        {
            return removed;
        }

        foreach (var expired in _entries.Where(t => now - t.Value.LastAccess >= _expireAfterAccess.Value).ToList())
        {
            _entries.Remove(expired.Key);
            removed.Add(new CacheNotification<K, V>(expired.Key, expired.Value.Value));
        }

        return removed;
    }

    private void Notify(List<CacheNotification<K, V>> removed)
    {
        if (_removalListener == null)
        {
            return;
        }

        foreach (var notification in removed)
        {
            _removalListener.OnRemoval(notification);
        }
    }
}
