using System.Collections.Generic;
using System.Linq;

namespace PrioritizeTypeDependency
{
    /// <summary>
    /// Many-to-many map kept in both directions: each first holds a set of seconds, and each
    /// second knows the set of firsts that hold it. Every add updates both sides.
    /// </summary>
    public class BiLookup<TFirst, TSecond>
    {
        private readonly Dictionary<TFirst, HashSet<TSecond>> _firstToSecond = new Dictionary<TFirst, HashSet<TSecond>>();
        private readonly Dictionary<TSecond, HashSet<TFirst>> _secondToFirst = new Dictionary<TSecond, HashSet<TFirst>>();

        public void Add(TFirst first, TSecond second)
        {
            GetOrAdd(_firstToSecond, first).Add(second);
            GetOrAdd(_secondToFirst, second).Add(first);
        }

        public void AddMany(TFirst first, IEnumerable<TSecond> seconds)
        {
            // A first with no seconds is still known, with an empty set.
            GetOrAdd(_firstToSecond, first);
            foreach (var second in seconds)
            {
                Add(first, second);
            }
        }

        /// <summary>
        /// The seconds of a first; a first never added gives an empty set.
        /// </summary>
        public HashSet<TSecond> this[TFirst first]
        {
            get
            {
                return _firstToSecond.TryGetValue(first, out HashSet<TSecond> seconds) ? seconds : new HashSet<TSecond>();
            }
        }

        /// <summary>
        /// The firsts that hold a second; a second that none holds gives none.
        /// </summary>
        public IEnumerable<TFirst> GetBySecond(TSecond second)
        {
            return _secondToFirst.TryGetValue(second, out HashSet<TFirst> firsts) ? firsts : Enumerable.Empty<TFirst>();
        }

        public Dictionary<TFirst, HashSet<TSecond>> GetAllFirstToSecond()
        {
            return _firstToSecond;
        }

        public Dictionary<TSecond, HashSet<TFirst>> GetAllSecondToFirst()
        {
            return _secondToFirst;
        }

        private static HashSet<TValue> GetOrAdd<TKey, TValue>(Dictionary<TKey, HashSet<TValue>> map, TKey key)
        {
            if (!map.TryGetValue(key, out HashSet<TValue> values))
            {
                values = new HashSet<TValue>();
                map.Add(key, values);
            }
            return values;
        }
    }
}
