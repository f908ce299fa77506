/*
 * Keeps a registry of keys mapped to source paths and loads each value only on first request,
 * through the loader callback given to the constructor, then caches it. Later requests for the
 * same key get the cached value straight away. Values added directly with AddValue are registered
 * with an empty path and are cached immediately, so they never reach the loader.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModManagement.Internal
{
    public class ModValueCache<TValue> : IDisposable
    {
        /// <summary>
        /// Receives a path and a callback that it must invoke with the loaded value; a null value
        /// counts as a failed load.
        /// </summary>
        private Action<string, Action<TValue>> _loader;
        private readonly Dictionary<string, TValue> _cache = new();
        private readonly Dictionary<string, string> _paths = new();

        public ModValueCache(Action<string, Action<TValue>> loader)
        {
            this._loader = loader;
        }

        public void Add(string key, string path)
        {
            // The first path registered for a key wins; registering the same key again is ignored.
            _paths.TryAdd(key, path);
        }

        public bool Load(string key, Action<TValue> onComplete)
        {
            // Returns false only for unregistered keys; a true result means a load was answered or
            // started, not that it succeeded.
            if (!_paths.ContainsKey(key))
                return false;

            if (_cache.ContainsKey(key))
            {
                onComplete?.Invoke(_cache[key]);
                return true;
            }

            _loader(_paths[key], val =>
            {
                // A null result is neither cached nor passed on, so onComplete is never called and
                // the next Load retries the loader.
                if (val == null) return;

                // Two loads of one key may both be under way; the first value to arrive is kept
                // and handed to both.
                _cache.TryAdd(key, val);
                onComplete?.Invoke(_cache[key]);
            });

            return true;
        }

        public bool Has(string key) => _paths.ContainsKey(key);

        public void AddValue(string name, TValue value)
        {
            // Unlike Add, this throws if the name is already registered.
            _paths.Add(name, string.Empty);
            _cache.Add(name, value);
        }

        public int count => _paths.Count;

        public string[] List() => _paths.Keys.ToArray();

        public void Clear()
        {
            _paths.Clear();
            _cache.Clear();
        }

        public void Dispose()
        {
            Clear();
            _loader = null;
        }

        public override string ToString() => string.Join(", ", _paths.Keys.ToList());
    }
}
