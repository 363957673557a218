using System;
using System.Collections.Generic;

namespace PortableUpdateManager
{
    // ------------------------------------------------------------------
    //  이 컴퓨터가 직접 한 변경 — 병합이 되돌리면 안 되는 것
    // ------------------------------------------------------------------
    internal sealed class OwnChanges
    {
        private readonly HashSet<string> added = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> deleted = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<Tuple<string, string, string>> replaced = new HashSet<Tuple<string, string, string>>();

        public OwnChanges() { }

        /// <summary>
        /// Reads {"added":[ids],"deleted":[ids],"replaced":[{"id","field","value"}]}. A missing list
        /// reports nothing.
        /// </summary>
        public OwnChanges(JObject doc)
        {
            foreach (var id in doc["added"] as List<object> ?? new List<object>()) added.Add((string)id);
            foreach (var id in doc["deleted"] as List<object> ?? new List<object>()) deleted.Add((string)id);
            foreach (JObject r in doc["replaced"] as List<object> ?? new List<object>())
                replaced.Add(Tuple.Create((string)r["id"], (string)r["field"], (string)r["value"]));
        }

        public bool Added(string id) { return added.Contains(id); }

        public bool Deleted(string id) { return deleted.Contains(id); }

        /// <summary>
        /// True when this machine replaced the value of that field; value is the old one.
        /// </summary>
        public bool Replaced(string id, string field, string value)
        {
            return replaced.Contains(Tuple.Create(id, field, value));
        }
    }
}
