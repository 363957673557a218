/*
 * Tests DbMerge.Merge as a three-way merge. The first document is the common base, the second the
 * remote copy and the third the local copy, with an optional OwnChanges record of edits made here.
 * Each test builds small documents from single-quoted JSON, which Db turns into double quotes
 * before parsing. Most checks read the result through Summary. Together the tests show that a
 * remote change is taken only where the local side still matches the base, for fields, settings
 * keys, categories and list order.
 */
using System.Linq;
using Xunit;

namespace PortableUpdateManager.Tests
{
    public class DbMergeTests
    {
        /// <summary>
        /// Every single quote becomes a double quote, so test values must not contain an
        /// apostrophe.
        /// </summary>
        internal static JObject Db(string json) { return (JObject)Json.Parse(json.Replace('\'', '"')); }

        private static string P(string id, string version, string name = null, string url = "")
        {
            // Builds the program text by plain concatenation with no escaping. name defaults to
            // the id and url to an empty string.
            return "{'id':'" + id + "','name':'" + (name ?? id) + "','category':'c','version':'" + version + "','url':'" + url + "'}";
        }

        private static JObject Doc(params string[] programs)
        {
            // Every document carries empty categories, empty settings and dataVersion 1, so only
            // the programs differ between the three sides.
            return Db("{'programs':[" + string.Join(",", programs) + "],'categories':[],'dataVersion':1,'settings':{}}");
        }

        /// <summary>Each program as id:version, in merged order.</summary>
        internal static string Summary(JObject merged)
        {
            // Reads programs through DbMerge.Programs, so it sees the same list the merge
            // produced.
            return string.Join(",", DbMerge.Programs(merged).Select(p => ((JObject)p)["id"] + ":" + ((JObject)p)["version"]));
        }

        [Fact]
        public void EachFieldTakesTheRemoteValueOnlyWhileTheLocalOneIsUnchanged()
        {
            // a changed only remotely and takes 1.1. b changed on both sides and keeps the local
            // 1.2. c takes the remote version 2.0 but keeps the name changed locally, because each
            // field is decided on its own.
            var merged = DbMerge.Merge(Doc(P("a", "1.0"), P("b", "1.0"), P("c", "1.0", "C")),
                                       Doc(P("a", "1.1"), P("b", "1.1"), P("c", "2.0", "C")),
                                       Doc(P("a", "1.0"), P("b", "1.2"), P("c", "1.0", "C local")));
            Assert.Equal("a:1.1,b:1.2,c:2.0", Summary(merged));
            Assert.Equal("C local", ((JObject)DbMerge.Programs(merged)[2])["name"]);
        }

        [Fact]
        public void RemoteDeletionDropsOnlyItemsUnchangedLocally()
        {
            // The remote copy drops a and b. a still matches the base locally and goes; b was
            // edited to 1.5 and survives.
            var merged = DbMerge.Merge(Doc(P("a", "1.0"), P("b", "1.0"), P("c", "1.0")),
                                       Doc(P("c", "1.0")),
                                       Doc(P("a", "1.0"), P("b", "1.5"), P("c", "1.0")));
            Assert.Equal("b:1.5,c:1.0", Summary(merged));
        }

        [Fact]
        public void NewRemoteItemsTakeLocalIdsByNameThenByAUrlUniqueOnBothSides()
        {
            // r1 shares the name VLC with k1, so it takes the id k1. r2's name is new, but u2
            // appears once on each side, so it becomes k2 with the name "Git 2". u3 appears twice
            // remotely, so r3 and r4 stay new under their own ids.
            var known = Doc(P("k1", "1", "VLC", "u1"), P("k2", "1", "Git", "u2"), P("k3", "1", "X", "u3"));
            var theirs = Doc(P("r1", "2", "VLC", "u9"), P("r2", "2", "Git 2", "u2"),
                             P("r3", "2", "Y", "u3"), P("r4", "2", "Z", "u3"));
            var merged = DbMerge.Merge(known, theirs, Doc(P("k1", "1", "VLC", "u1"), P("k2", "1", "Git", "u2"),
                                                          P("k3", "1", "X", "u3")));
            // k3 is unchanged locally and now missing remotely, so it is a remote deletion.
            Assert.Equal("k1:2,k2:2,r3:2,r4:2", Summary(merged));
            Assert.Equal("Git 2", ((JObject)DbMerge.Programs(merged)[1])["name"]);
        }

        [Fact]
        public void RemoteOrderIsAdoptedOnlyWhileTheLocalOrderIsUnchanged()
        {
            // The base order is a,b; the remote copy reorders to b,a while the local copy keeps
            // a,b, so the remote order is taken.
            Assert.Equal("b:1,a:1", Summary(DbMerge.Merge(Doc(P("a", "1"), P("b", "1")),
                Doc(P("b", "1"), P("a", "1")), Doc(P("a", "1"), P("b", "1")))));
            // Here only the local side reordered, so its b,a order stays.
            Assert.Equal("b:1,a:1", Summary(DbMerge.Merge(Doc(P("a", "1"), P("b", "1")),
                Doc(P("a", "1"), P("b", "1")), Doc(P("b", "1"), P("a", "1")))));
        }

        [Fact]
        public void OwnChangesAreNotUndoneByTheRemoteCopy()
        {
            // b is recorded as added here and n1 as deleted here. a's version is recorded as
            // replaced with 0.9, the same value the remote copy shows.
            var own = new OwnChanges(Db("{'added':['b'],'deleted':['n1'],'replaced':[{'id':'a','field':'version','value':'0.9'}]}"));
            var merged = DbMerge.Merge(Doc(P("a", "1.0"), P("b", "1.0")),
                                       Doc(P("a", "0.9"), P("n1", "1"), P("n2", "1")),
                                       Doc(P("a", "1.0"), P("b", "1.0")), own);
            // With those records, b is kept though it is missing remotely, n1 stays out, a keeps
            // 1.0 and only n2 arrives.
            Assert.Equal("a:1.0,b:1.0,n2:1", Summary(merged));
            merged = DbMerge.Merge(Doc(P("a", "1.0"), P("b", "1.0")),
                                   Doc(P("a", "0.9"), P("n1", "1"), P("n2", "1")),
                                   Doc(P("a", "1.0"), P("b", "1.0")));
            // Without the records, the same inputs drop b, take a:0.9 and bring in both new items.
            Assert.Equal("a:0.9,n1:1,n2:1", Summary(merged));
        }

        [Fact]
        public void SettingsKeepLocalKeysAndTakeRemoteValuesOfUnchangedOnes()
        {
            // Local keys decide the result. extra exists only remotely and is dropped; theme is
            // unchanged locally and takes light; lang changed locally to en and stays.
            var merged = DbMerge.Merge(Db("{'programs':[],'settings':{'theme':'dark','lang':'ko'}}"),
                                       Db("{'programs':[],'settings':{'theme':'light','lang':'ko','extra':1}}"),
                                       Db("{'programs':[],'settings':{'theme':'dark','lang':'en'},'dataVersion':7}"));
            Assert.Equal("{'theme':'light','lang':'en'}".Replace('\'', '"'), Json.Stringify(merged["settings"], 0));
            // dataVersion comes from the local document, even though the other two lack it.
            Assert.Equal(7.0, merged["dataVersion"]);
        }

        [Fact]
        public void CategoriesMergePerEntryWhenBothSidesChanged()
        {
            var known = "[{'name':'A','color':'red'},{'name':'B','color':'blue'},{'name':'C','color':'green'}]";
            var theirs = "[{'name':'A','color':'pink'},{'name':'B','color':'blue'},{'name':'D','color':'black'}]";
            var mine = "[{'name':'A','color':'red'},{'name':'B','color':'navy'},{'name':'C','color':'green'},{'name':'E','color':'white'}]";
            // Categories are matched by name. A takes the remote pink, B keeps the local navy, and
            // C is dropped because it is gone remotely and unchanged locally. The local E stays,
            // and the remote D is appended last.
            var merged = DbMerge.Merge(Db("{'programs':[],'settings':{},'categories':" + known + "}"),
                                       Db("{'programs':[],'settings':{},'categories':" + theirs + "}"),
                                       Db("{'programs':[],'settings':{},'categories':" + mine + "}"));
            Assert.Equal("[{'name':'A','color':'pink'},{'name':'B','color':'navy'},{'name':'E','color':'white'},{'name':'D','color':'black'}]"
                         .Replace('\'', '"'), Json.Stringify(merged["categories"], 0));
            // Unchanged local categories give way to the remote list as a whole.
            merged = DbMerge.Merge(Db("{'programs':[],'settings':{},'categories':" + known + "}"),
                                   Db("{'programs':[],'settings':{},'categories':" + theirs + "}"),
                                   Db("{'programs':[],'settings':{},'categories':" + known + "}"));
            Assert.Equal(theirs.Replace('\'', '"'), Json.Stringify(merged["categories"], 0));
        }
    }
}
