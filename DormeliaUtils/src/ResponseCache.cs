using System;
using System.Collections.Generic;
using System.Text;

namespace Dormelia.Utils
{
    /// <summary>
    /// Command responses kept by name. Entries are kept only while the cache is enabled, and
    /// turning it off drops them.
    /// </summary>
    public class ResponseCache
    {
        private Dictionary<string, object> Cache = new Dictionary<string, object>();
        private bool _Enabled = false;

        public bool Enabled
        {
            get { return _Enabled; }
            set { _Enabled = value; if (!value) Cache.Clear(); }
        }

        // Null on a miss or while disabled.
        public object GetCachedResponse(string name)
        {
            object Value;
            if (_Enabled && Cache.TryGetValue(name, out Value))
                return Value;
            return null;
        }

        public void SetCachedResponse(string name, object value)
        {
            if (_Enabled)
                Cache[name] = value;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, object> kv in Cache)
                sb.AppendFormat("{0}:\n{1}\n", kv.Key, kv.Value);
            return sb.ToString();
        }
    }
}
