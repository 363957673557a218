using System;
using System.Collections.Generic;

namespace PortableUpdateManager
{
    // ------------------------------------------------------------------
    //  3방향 DB 병합 (known = 마지막 동기화, theirs = 원격, mine = 로컬).
    // ------------------------------------------------------------------
    internal static class DbMerge
    {
        /// <summary>
        /// These are the per-item fields that the three-way merge decides one at a time. Any field
        /// not listed here is dropped from a merged local item.
        /// </summary>
        public static readonly string[] Fields = { "name", "category", "version", "url" };

        /// <summary>
        /// Values count as equal only when they serialize to identical text. A difference in key
        /// order or number formatting therefore counts as a change.
        /// </summary>
        private static bool Same(object a, object b)
        {
            return Json.Stringify(a, 0) == Json.Stringify(b, 0);
        }

        public static List<object> Programs(JObject d) { return (List<object>)d["programs"]; }
        private static string Id(object p) { return (string)((JObject)p)["id"]; }
        private static string Text(object p, string f) { return (string)((JObject)p)[f]; }

        /// <summary>
        /// If an id appears twice, the later item wins.
        /// </summary>
        public static Dictionary<string, JObject> ById(List<object> list)
        {
            var m = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (var it in list) m[Id(it)] = (JObject)it;
            return m;
        }

        // 원격 신규 항목(known 에 없는 id)을 name, url 순으로 known 의 짝 없는 항목과 맞춰
        // 로컬 id 로 바꾼다. url 기준은 양쪽 모두 그 값이 하나뿐일 때만 적용한다.
        private static void AlignIds(JObject theirs, JObject known)
        {
            // Remote items whose id is already in known are paired by id. The known items with
            // those ids are never offered to the name or url passes.
            var knownById = ById(Programs(known));
            var matchedTheirIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in Programs(theirs))
                if (knownById.ContainsKey(Id(item))) matchedTheirIds.Add(Id(item));

            // The name pass runs first. The url pass then only sees known items that the name pass
            // left unpaired, because a renamed remote item now has a known id and is skipped.
            foreach (var criterion in new[] { "name", "url" })
            {
                var unpairedKnown = new Dictionary<string, Queue<string>>(StringComparer.Ordinal);
                foreach (var item in Programs(known))
                {
                    var value = Text(item, criterion);
                    // Empty values never pair. Equal values are handed out in known-list order.
                    if (matchedTheirIds.Contains(Id(item)) || value.Length == 0) continue;
                    Queue<string> ids;
                    if (!unpairedKnown.TryGetValue(value, out ids)) unpairedKnown[value] = ids = new Queue<string>();
                    ids.Enqueue(Id(item));
                }

                var unknownRemoteCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var item in Programs(theirs))
                {
                    var value = Text(item, criterion);
                    int count;
                    // Only remote items that have no known id are counted. TryGetValue leaves
                    // count at 0 for a value seen for the first time.
                    unknownRemoteCounts.TryGetValue(value, out count);
                    if (!knownById.ContainsKey(Id(item))) unknownRemoteCounts[value] = count + 1;
                }

                foreach (var item in Programs(theirs))
                {
                    Queue<string> ids;
                    var value = Text(item, criterion);
                    if (knownById.ContainsKey(Id(item)) || !unpairedKnown.TryGetValue(value, out ids) || ids.Count == 0) continue;
                    // A url pairs only when it is unique on both sides. For example, two new
                    // remote items sharing one url both keep their remote ids.
                    if (criterion == "url" && (ids.Count != 1 || unknownRemoteCounts[value] != 1)) continue;
                    // This rewrites the id inside theirs itself, so the caller's remote document
                    // changes too.
                    var localId = ids.Dequeue();
                    ((JObject)item)["id"] = localId;
                    matchedTheirIds.Add(localId);
                }
            }
        }

        public static JObject Merge(JObject known, JObject theirs, JObject mine, OwnChanges own = null)
        {
            own = own ?? new OwnChanges();
            // This must run before theirById is built, so the rewritten ids are the ones indexed.
            AlignIds(theirs, known);
            var knownById = ById(Programs(known));
            var theirById = ById(Programs(theirs));
            var mineById = ById(Programs(mine));

            // 로컬 항목 중 남길 것 — 필드별로 로컬 변경이 없으면 원격 값을 따른다
            var mineEntries = new Dictionary<string, JObject>(StringComparer.Ordinal);
            var mineIds = new List<string>();
            foreach (JObject ms in Programs(mine))
            {
                var id = Id(ms);
                JObject bs;
                knownById.TryGetValue(id, out bs);
                JObject ts;
                theirById.TryGetValue(id, out ts);
                // A local item is dropped only when it existed in known, is gone from theirs, is
                // unchanged since known, and own.Added does not report it. This is how a remote
                // deletion reaches the local list.
                if (bs == null || ts != null || !Same(bs, ms) || own.Added(id))
                {
                    var entry = new JObject().Set("id", id);
                    foreach (var f in Fields)
                    {
                        // A field takes the remote value only when the item is in both known and
                        // theirs, the local value still equals known, and own.Replaced does not
                        // flag that remote value. Example: known "1.0", mine "1.0", theirs "1.1"
                        // gives "1.1". If mine is "1.2", the result is "1.2".
                        bool takeRemote = bs != null && ts != null
                                     && (string)ms[f] == (string)bs[f]
                                     && !own.Replaced(id, f, (string)ts[f]);
                        entry.Set(f, takeRemote ? ts[f] : ms[f]);
                    }
                    mineEntries[id] = entry;
                    mineIds.Add(id);
                }
            }

            // Remote order is adopted only if the local order still equals the known order and
            // every kept local item still exists remotely. Otherwise the local order stands.
            var sameOrder = Programs(mine).Count == Programs(known).Count;
            for (int i = 0; sameOrder && i < Programs(mine).Count; i++)
                sameOrder = Id(Programs(mine)[i]) == Id(Programs(known)[i]);
            foreach (var id in mineIds)
                if (!theirById.ContainsKey(id)) sameOrder = false;

            var merged = new List<object>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (sameOrder)
                foreach (var ts in Programs(theirs))
                    if (mineEntries.ContainsKey(Id(ts)) && seen.Add(Id(ts)))
                        merged.Add(mineEntries[Id(ts)]);
            // When sameOrder holds, the remote-order pass has already placed every kept item. This
            // loop then only matters for local order.
            foreach (var id in mineIds)
                if (seen.Add(id)) merged.Add(mineEntries[id]);
            // Remote-only items go last. Ids present in known were deleted locally, and ids
            // present in mine are already placed. Items that own.Deleted reports are also skipped.
            foreach (var ts in Programs(theirs))
            {
                if (knownById.ContainsKey(Id(ts)) || mineById.ContainsKey(Id(ts))) continue;
                if (own.Deleted(Id(ts))) continue;
                merged.Add(ts);
            }

            var settings = new JObject();
            var knownSettings = (JObject)known["settings"];
            var theirSettings = (JObject)theirs["settings"];
            var mineSettings = (JObject)mine["settings"];
            // Only setting keys present locally survive. Each key takes the remote value when the
            // local value is unchanged since known.
            foreach (var key in mineSettings.Keys)
                settings.Set(key, Same(knownSettings[key], mineSettings[key]) ? theirSettings[key] : mineSettings[key]);

            // dataVersion is always taken from the local copy.
            return new JObject()
                .Set("programs", merged)
                .Set("categories", MergeCategories(known["categories"] as List<object>,
                       theirs["categories"] as List<object>, mine["categories"] as List<object>))
                .Set("dataVersion", mine["dataVersion"])
                .Set("settings", settings);
        }

        private static List<object> MergeCategories(List<object> known, List<object> theirs, List<object> mine)
        {
            // If local categories are unchanged, the remote list wins. If the remote list is
            // missing or unchanged, the local list wins, and a missing local list returns the
            // remote one.
            if (Same(known, mine)) return theirs;
            if (theirs == null || mine == null || Same(known, theirs)) return mine;

            Func<List<object>, Dictionary<string, string>> colorMap = l =>
            {
                var m = new Dictionary<string, string>(StringComparer.Ordinal);
                if (l != null)
                    foreach (var it in l) m[Text(it, "name")] = Text(it, "color");
                return m;
            };
            var k = colorMap(known);
            var t = colorMap(theirs);
            var result = new List<object>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var it in mine)
            {
                var n = Text(it, "name");
                var c = Text(it, "color");
                // A local entry is unchanged when known has the same name with the same color.
                string kc; bool unchanged = k.TryGetValue(n, out kc) && kc == c;
                string tc; bool inTheirs = t.TryGetValue(n, out tc);
                seen.Add(n);
                // A changed or new local entry keeps its own color. An unchanged entry follows the
                // remote color, or is dropped when the remote copy removed it.
                if (!unchanged || inTheirs) result.Add(new JObject().Set("name", n).Set("color", unchanged ? tc : c));
            }
            foreach (var it in theirs)
                if (!k.ContainsKey(Text(it, "name")) && seen.Add(Text(it, "name"))) result.Add(it);
            return result;
        }
    }
}
