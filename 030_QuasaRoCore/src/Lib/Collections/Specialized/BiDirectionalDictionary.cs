using System.Collections.Generic;

namespace QuasaRo.Core.Lib.Collections.Specialized
{
    /// <summary>
    /// Read-only map that looks up in both directions. Where several firsts share one second, the
    /// lookup by second gives the first of them met in the source.
    /// </summary>
    public class BiDirectionalDictionary<TFirst, TSecond>
    {
        private readonly Dictionary<TFirst, TSecond> _firstToSecond;
        private readonly Dictionary<TSecond, TFirst> _secondToFirst = new Dictionary<TSecond, TFirst>();

        public BiDirectionalDictionary(IDictionary<TFirst, TSecond> source)
        {
            _firstToSecond = new Dictionary<TFirst, TSecond>(source);
            foreach (var pair in source)
            {
                if (pair.Value != null && !_secondToFirst.ContainsKey(pair.Value))
                {
                    _secondToFirst.Add(pair.Value, pair.Key);
                }
            }
        }

        public bool TryGetByFirst(TFirst first, out TSecond second)
        {
            return _firstToSecond.TryGetValue(first, out second);
        }

        public bool TryGetBySecond(TSecond second, out TFirst first)
        {
            if (second == null)
            {
                first = default(TFirst);
                return false;
            }
            return _secondToFirst.TryGetValue(second, out first);
        }

        /// <summary>
        /// The second values.
        /// </summary>
        public ICollection<TSecond> Values => _firstToSecond.Values;
    }
}
