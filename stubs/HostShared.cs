// Stand-in for the host program's shared library and plug-in API: the host is not on this machine.
// Only the members that src/ calls, doing the real work.
using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared
{
    public class LruCache<TKey, TValue>
    {
        private readonly int? _capacity;
        private readonly TimeSpan _maxAge;
        private readonly LinkedList<Tuple<TKey, TValue, DateTime>> _recentFirst = new LinkedList<Tuple<TKey, TValue, DateTime>>();
        private readonly Dictionary<TKey, LinkedListNode<Tuple<TKey, TValue, DateTime>>> _nodes = new Dictionary<TKey, LinkedListNode<Tuple<TKey, TValue, DateTime>>>();

        public LruCache(int? capacity, TimeSpan maxAge)
        {
            _capacity = capacity;
            _maxAge = maxAge;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_nodes)
                {
                    LinkedListNode<Tuple<TKey, TValue, DateTime>> old;
                    if (_nodes.TryGetValue(key, out old))
                        _recentFirst.Remove(old);

                    _nodes[key] = _recentFirst.AddFirst(Tuple.Create(key, value, DateTime.UtcNow));

                    if (_nodes.Count > _capacity)
                    {
                        _nodes.Remove(_recentFirst.Last.Value.Item1);
                        _recentFirst.RemoveLast();
                    }
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_nodes)
            {
                LinkedListNode<Tuple<TKey, TValue, DateTime>> node;
                if (!_nodes.TryGetValue(key, out node))
                    return default(TValue);

                _recentFirst.Remove(node);
                if (DateTime.UtcNow - node.Value.Item3 > _maxAge)
                {
                    _nodes.Remove(key);
                    return default(TValue);
                }

                _recentFirst.AddFirst(node);
                return node.Value.Item2;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }
    }

    public static class UrlHelper
    {
        public static Uri ExtractUrl(string text)
        {
            if (String.IsNullOrEmpty(text))
                return null;

            Uri uri;
            return Uri.TryCreate(text.Contains("://") ? text : "http://" + text, UriKind.Absolute, out uri) ? uri : null;
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string message)
        {
            Console.Error.WriteLine(message);
        }

        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine(exception.GetType().Name + ": " + exception.Message.Replace(Environment.NewLine, " "));
        }
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);
    }

    // The host's side: keeps each instance under its type.
    public class ServiceRegistry : IServiceRegistry
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public void RegisterInstance<T>(T instance)
        {
            _instances[typeof(T)] = instance;
        }

        public T Resolve<T>()
        {
            return (T)_instances[typeof(T)];
        }
    }
}
