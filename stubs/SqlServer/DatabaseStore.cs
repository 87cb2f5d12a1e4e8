// Stands in for Microsoft SQL Server: where database files live, and the server-wide application locks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace QuasaRo.Stubs.SqlServer
{
    public sealed class DatabaseStore
    {
        readonly string _path;
        readonly bool _folder;

        public DatabaseStore(string path)
        {
            _path = Path.GetFullPath(path);
            _folder = Directory.Exists(_path) || path.EndsWith("/") || path.EndsWith("\\");
            if (_folder) Directory.CreateDirectory(_path);
            else Directory.CreateDirectory(Path.GetDirectoryName(_path));
        }

        /// <summary>The session whose open transaction holds each database file's write lock.</summary>
        public readonly System.Collections.Concurrent.ConcurrentDictionary<string, Engine> Writers = new System.Collections.Concurrent.ConcurrentDictionary<string, Engine>();

        public string FileFor(string database)
        {
            if (!_folder) return _path;
            foreach (var c in Path.GetInvalidFileNameChars()) database = database.Replace(c, '_');
            return Path.Combine(_path, database.ToLowerInvariant() + ".db");
        }

        // ---------------------------------------------------------------- application locks (sp_getapplock)

        sealed class Holder { public string Owner; public string Mode; public int Count; }
        readonly Dictionary<string, List<Holder>> _locks = new Dictionary<string, List<Holder>>(StringComparer.OrdinalIgnoreCase);
        readonly object _gate = new object();

        static bool Compatible(string a, string b)
        {
            string Norm(string m) => m.ToLowerInvariant();
            a = Norm(a); b = Norm(b);
            if (a == "exclusive" || b == "exclusive") return false;
            if (a == "shared" && b == "shared") return true;
            if (a == "update" && b == "update") return false;
            if ((a == "update" && b == "shared") || (a == "shared" && b == "update")) return true;
            if (a == "intentshared" || b == "intentshared") return true;
            if (a == "intentexclusive" && b == "intentexclusive") return true;
            return false;
        }

        /// <summary>sp_getapplock: 0 granted at once, 1 granted after waiting, -1 timed out.</summary>
        public int GetAppLock(string key, string mode, string owner, int timeoutMs)
        {
            var deadline = timeoutMs < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var waited = false;
            lock (_gate)
            {
                while (true)
                {
                    if (!_locks.TryGetValue(key, out var holders)) _locks[key] = holders = new List<Holder>();
                    var mine = holders.Find(h => h.Owner == owner && string.Equals(h.Mode, mode, StringComparison.OrdinalIgnoreCase));
                    var conflict = holders.Exists(h => h.Owner != owner && !Compatible(h.Mode, mode));
                    if (!conflict)
                    {
                        if (mine != null) mine.Count++; else holders.Add(new Holder { Owner = owner, Mode = mode, Count = 1 });
                        return waited ? 1 : 0;
                    }
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return -1;
                    waited = true;
                    Monitor.Wait(_gate, left > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : left);
                }
            }
        }

        public bool ReleaseAppLock(string key, string owner)
        {
            lock (_gate)
            {
                if (!_locks.TryGetValue(key, out var holders)) return false;
                var h = holders.Find(x => x.Owner == owner);
                if (h == null) return false;
                if (--h.Count == 0) holders.Remove(h);
                if (holders.Count == 0) _locks.Remove(key);
                Monitor.PulseAll(_gate);
                return true;
            }
        }

        public void ReleaseAll(string owner)
        {
            lock (_gate)
            {
                foreach (var k in new List<string>(_locks.Keys))
                {
                    _locks[k].RemoveAll(h => h.Owner == owner);
                    if (_locks[k].Count == 0) _locks.Remove(k);
                }
                Monitor.PulseAll(_gate);
            }
        }
    }
}
