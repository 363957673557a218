/*
 * Exercises the link-checking session. VersionCheck.Start opens the links of valid items, CloseTab
 * closes the matching tab once per id, and the session ends after the last one. Desktop runs the
 * stubs/windows-env script against a fresh temporary folder and copies the variables it prints
 * into this process. The code under test then works on files in that folder, and AssertDesk reads
 * browser.json there to see the windows, tabs and opened links. Other tests cover the untracked
 * fallback, PowerShellRunner failures and timeouts, and BrowserFinder's quoting, URL checks and
 * profile lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PortableUpdateManager.Tests
{
    public class VersionCheckTests
    {
        /// <summary>
        /// Captured once when the class loads, before any test rewrites PATH, so every setup starts
        /// from the same base.
        /// </summary>
        private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH");

        /// <summary>
        /// Lays out the stand-ins with stubs/windows-env in a new folder and takes over the
        /// variables it sets. Returns that folder.
        /// </summary>
        private static string Desktop()
        {
            var stubs = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            var dir = Directory.CreateTempSubdirectory().FullName;
            var psi = new ProcessStartInfo("bash") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(stubs, "stubs", "windows-env"));
            psi.ArgumentList.Add("env");
            psi.Environment["STANDIN_DIR"] = dir;
            // Passing the original PATH keeps changes from earlier runs from piling up.
            psi.Environment["PATH"] = OriginalPath;
            // Reads the env output line by line and copies only these four variables into this
            // process, so later calls in the test see them.
            using (var p = Process.Start(psi))
                foreach (var line in p.StandardOutput.ReadToEnd().Split('\n'))
                    foreach (var name in new[] { "PATH", "LocalAppData", "LOCALAPPDATA", "STANDIN_DIR" })
                        if (line.StartsWith(name + "=")) Environment.SetEnvironmentVariable(name, line.Substring(name.Length + 1));
            return dir;
        }

        /// <summary>
        /// Asserts the stand-in state: each window as its tab urls ("a b|c"), then "; " and the links
        /// sent to xdg-open. Launched processes finish on their own, so it waits up to 5 s.
        /// </summary>
        private static void AssertDesk(string dir, string want)
        {
            string seen = null;
            // Retries until the text matches or 100 tries have passed; with 50 ms between tries
            // that is about 5 s.
            for (var i = 0; i < 100 && seen != want; i++)
            {
                if (i > 0) Thread.Sleep(50);
                var path = Path.Combine(dir, "browser.json");
                // A missing file reads as no windows and no opened links, that is "; ".
                var state = File.Exists(path) ? (JObject)Json.Parse(File.ReadAllText(path)) : null;
                // Windows are joined with "|" and tabs within a window with spaces. For example,
                // one window with tabs x and y and nothing opened gives "x y; ".
                seen = state == null ? "; " : string.Join("|", ((List<object>)state["windows"]).Cast<JObject>().Select(w =>
                           string.Join(" ", ((List<object>)w["tabs"]).Cast<JObject>().Select(t => (string)t["url"]))))
                       + "; " + string.Join(" ", ((List<object>)state["opened"]).Cast<string>());
            }
            Assert.Equal(want, seen);
        }

        private static VersionCheck NewCheck()
        {
            // The last argument is a callback that takes toFront; here it does nothing.
            return new VersionCheck(Program.Script("enum"), Program.Script("capture"), Program.Script("close"), toFront => { });
        }

        private static List<object> Items(string json) { return (List<object>)Json.Parse(json.Replace('\'', '"')); }

        [Fact]
        public void CheckCommandOpensTheValidLinksAndClosesEachCheckedTab()
        {
            var dir = Desktop();
            // Only a and b are valid: c uses ftp and the fourth item has no id.
            var items = ProgramTests.WriteFile(dir, "items.json", "[{'id':'a','url':'https://a.example/'}," +
                "{'id':'b','url':'http://b.example/'},{'id':'c','url':'ftp://c.example/'},{'url':'https://d.example/'}]");
            // The stdin lines a and b ask the command to close those tabs in turn, and stdout
            // carries one JSON line per step.
            var lines = ProgramTests.Run("a\nb\n", "check", items).Item2.Split('\n');
            var start = (JObject)Json.Parse(lines[0]);
            Assert.IsType<string>(start["sessionId"]);
            Assert.Equal("[\"a\",\"b\"]", Json.Stringify(start["openedIds"], 0));
            // No warning: both tabs were found in the tracked window and closed.
            Assert.Equal("{\"ok\":true,\"sessionEnded\":false}", lines[1]);
            Assert.Equal("{\"ok\":true,\"sessionEnded\":true}", lines[2]);
            AssertDesk(dir, "; ");
        }

        [Fact]
        public async Task SessionAnswersStaleIdsRepeatsAndTabsClosedByHand()
        {
            var dir = Desktop();
            var check = NewCheck();
            var start = await check.Start(Items("[{'id':'a','url':'https://a.example/'},{'id':'b','url':'https://b.example/'}," +
                                                "{'id':'c','url':'https://c.example/'}]"));
            var id = (string)start["sessionId"];
            AssertDesk(dir, "https://a.example/ https://b.example/ https://c.example/; ");
            // An unknown session id is answered with noSession, not an error.
            Assert.Equal(true, (await check.CloseTab("stale", "a"))["noSession"]);
            Assert.Equal("{\"ok\":true,\"sessionEnded\":false}", Json.Stringify(await check.CloseTab(id, "a"), 0));
            // Closing the same id a second time is reported as alreadyHandled and does not end the
            // session.
            Assert.Equal(true, (await check.CloseTab(id, "a"))["alreadyHandled"]);
            AssertDesk(dir, "https://b.example/ https://c.example/; ");

            // The user closes b's tab by hand; c is then found by its runtime id.
            var path = Path.Combine(dir, "browser.json");
            var state = (JObject)Json.Parse(File.ReadAllText(path));
            ((List<object>)((JObject)((List<object>)state["windows"])[0])["tabs"]).RemoveAt(0);
            File.WriteAllText(path, Json.Stringify(state, 0));
            var answer = await check.CloseTab(id, "b");
            Assert.Equal("해당 브라우저 탭이 이미 닫혀 있어 탭 닫기는 생략했습니다.", answer["warning"]);
            Assert.Equal(false, answer["sessionEnded"]);
            Assert.Equal("{\"ok\":true,\"sessionEnded\":true}", Json.Stringify(await check.CloseTab(id, "c"), 0));
            AssertDesk(dir, "; ");
        }

        [Fact]
        public async Task NoValidItemStartsNoBrowser()
        {
            Desktop();
            // A blank id and a javascript: link are both rejected, so nothing opens.
            var answer = await NewCheck().Start(Items("[{'id':' ','url':'https://a.example/'},{'id':'b','url':'javascript:x'}]"));
            // trackingDisabled would mean that links went out untracked.
            Assert.Equal("{\"ok\":true,\"sessionId\":null,\"openedIds\":[]}", Json.Stringify(answer, 0));
        }

        [Fact]
        public async Task WithoutPowerShellOrBrowserTheLinksStillOpenUntracked()
        {
            var items = Items("[{'id':'a','url':'https://a.example/'}]");
            var dir = Desktop();
            // On Unix, Path.Combine keeps the backslashes, so this is a single file name directly
            // inside dir.
            File.Delete(Path.Combine(dir, "WindowsPowerShell\\v1.0\\powershell.exe"));
            Assert.Equal(true, (await NewCheck().Start(items))["trackingDisabled"]);
            // Without that file, the link still opens as a browser tab but is not tracked.
            AssertDesk(dir, "https://a.example/; ");

            dir = Desktop();
            // Pointing LocalAppData at a missing folder leaves no browser to find, so the link
            // goes to the xdg-open list instead.
            Environment.SetEnvironmentVariable("LocalAppData", "/nowhere");
            Assert.Equal(true, (await NewCheck().Start(items))["trackingDisabled"]);
            AssertDesk(dir, "; https://a.example/");
        }

        [Fact]
        public async Task PowerShellRunnerReportsFailuresAndTimeouts()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var fake = Path.Combine(dir, "WindowsPowerShell\\v1.0\\powershell.exe");
            // The script first reads all of stdin. When PM_MODE is fail it writes to stderr and
            // exits with code 3; otherwise it sleeps for 10 s.
            File.WriteAllText(fake, "#!/bin/sh\ncat >/dev/null\n[ \"$PM_MODE\" = fail ] && { echo 실패 >&2; exit 3; }\nexec sleep 10\n");
            File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            // Puts dir ahead of the original PATH.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + OriginalPath);
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                PowerShellRunner.Run("x", new Dictionary<string, string> { { "PM_MODE", "fail" } }, 5000));
            // The exception message is the script's stderr text without its trailing newline.
            Assert.Equal("실패", failure.Message);
            // A 300 ms limit against a 10 s sleep must end in PowerShellTimeoutException.
            await Assert.ThrowsAsync<PowerShellTimeoutException>(() =>
                PowerShellRunner.Run("x", new Dictionary<string, string>(), 300));
        }

        [Fact]
        public void BrowserFinderQuotesValidatesAndReadsTheProfile()
        {
            Assert.Equal("plain", BrowserFinder.Quote("plain"));
            Assert.Equal("\"\"", BrowserFinder.Quote(""));
            // Follows Windows command-line quoting: a path with a space is quoted, and its
            // trailing backslash is doubled so the closing quote is not escaped.
            Assert.Equal("\"C:\\a b\\\\\"", BrowserFinder.Quote("C:\\a b\\"));
            // Each inner quote gets a backslash.
            Assert.Equal("\"say \\\"hi\\\"\"", BrowserFinder.Quote("say \"hi\""));
            // The scheme check ignores case, and the URL is returned unchanged.
            Assert.Equal("HTTPS://a.example/", BrowserFinder.ValidateWebUrl("HTTPS://a.example/"));
            Assert.Null(BrowserFinder.ValidateWebUrl("ftp://a.example/"));
            // A control character inside the URL causes it to be rejected.
            Assert.Null(BrowserFinder.ValidateWebUrl("https://a.example/\nx"));

            var local = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("LOCALAPPDATA", local);
            var data = Directory.CreateDirectory(Path.Combine(local, "Google\\Chrome\\User Data")).FullName;
            // The profile name comes from profile.last_used in the Local State file, with
            // surrounding spaces trimmed.
            File.WriteAllText(Path.Combine(data, "Local State"), "{\"profile\":{\"last_used\":\" Profile 2 \"}}");
            Assert.Equal("Profile 2", BrowserFinder.LastUsedProfile("/opt/chrome.exe"));
            // A different executable name yields an empty string.
            Assert.Equal("", BrowserFinder.LastUsedProfile("/opt/firefox.exe"));
            File.WriteAllText(Path.Combine(data, "Local State"), "{\"profile\":{\"last_used\":\"..\"}}");
            // ".." is refused as a profile name, so the result is an empty string.
            Assert.Equal("", BrowserFinder.LastUsedProfile("/opt/chrome.exe"));
        }
    }
}
