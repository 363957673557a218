using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PortableUpdateManager
{
    // ------------------------------------------------------------------
    //  버전 확인 선택 창의 브라우저 제어
    //
    //  호스트→PS 제어 프레이밍은 PowerShellRunner.cs 에 있다.
    // ------------------------------------------------------------------
    internal static class BrowserFinder
    {
        // 레지스트리 문자열 값을 읽기 전용으로 읽고, 실패하면 예외 없이 빈 문자열을 돌려준다.
        private static string RegText(RegistryKey root, string path, string name)
        {
            try
            {
                // A missing key or a non-string value also yields "".
                using (var key = root.OpenSubKey(path)) return (key != null ? key.GetValue(name) as string : "") ?? "";
            }
            catch (Exception) { return ""; }
        }

        private static readonly string[] Supported = { "msedge.exe", "chrome.exe", "brave.exe", "vivaldi.exe" };

        // HTTPS 기본앱이 지원 브라우저가 아닐 때 차례로 찾아보는 설치 경로
        private static readonly string[] Fallbacks = {
            @"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe",
            @"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe",
            @"%ProgramFiles%\Google\Chrome\Application\chrome.exe",
            @"%LocalAppData%\Google\Chrome\Application\chrome.exe",
            @"%ProgramFiles%\BraveSoftware\Brave-Browser\Application\brave.exe",
            @"%LocalAppData%\BraveSoftware\Brave-Browser\Application\brave.exe",
            @"%LocalAppData%\Vivaldi\Application\vivaldi.exe",
            @"%ProgramFiles%\Vivaldi\Application\vivaldi.exe",
        };

        /// <summary>
        /// The https handler is used only when its executable is in Supported and exists. Otherwise
        /// the first existing fallback path is used, and "" is returned when none exists.
        /// </summary>
        public static string Find()
        {
            const string assoc = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";
            var progId = RegText(Registry.CurrentUser, assoc, "ProgId");
            if (progId.Length > 0)
            {
                // The registered command may contain %variables%, so they are expanded before the
                // path is matched.
                var command = Environment.ExpandEnvironmentVariables(
                    RegText(Registry.ClassesRoot, progId + @"\shell\open\command", "")).Trim();
                // 따옴표로 감싼 실행 파일 경로, 없으면 공백 없는 첫 토큰을 실행 파일로 본다.
                var match = Regex.Match(command, "^\"([^\"]+\\.exe)\"", RegexOptions.IgnoreCase);
                if (!match.Success) match = Regex.Match(command, @"^([^\s]+\.exe)", RegexOptions.IgnoreCase);
                if (match.Success && Supported.Contains(SafeName(match.Groups[1].Value)) && File.Exists(match.Groups[1].Value))
                    return match.Groups[1].Value;
            }
            foreach (var candidate in Fallbacks)
            {
                var expanded = Environment.ExpandEnvironmentVariables(candidate);
                if (File.Exists(expanded)) return expanded;
            }
            return "";
        }

        /// <summary>
        /// Path characters that are invalid make GetFileName throw. This turns that into "" so the
        /// name simply matches nothing.
        /// </summary>
        private static string SafeName(string path)
        {
            try { return Path.GetFileName(path).ToLowerInvariant(); }
            catch (ArgumentException) { return ""; }
        }

        /// <summary>
        /// For example, "C:\x\msedge.exe" gives "msedge".
        /// </summary>
        public static string ProcessName(string exe)
        {
            return Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
        }

        // 이 브라우저의 마지막 사용 프로필 이름(--profile-directory 용, Local State 읽기 전용).
        public static string LastUsedProfile(string exe)
        {
            // Any read or parse failure yields "". The browser then opens without
            // --profile-directory.
            var local = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
            if (local.Length == 0) return "";
            string dataPath;
            switch (SafeName(exe))
            {
                case "msedge.exe": dataPath = @"Microsoft\Edge\User Data"; break;
                case "chrome.exe": dataPath = @"Google\Chrome\User Data"; break;
                case "brave.exe": dataPath = @"BraveSoftware\Brave-Browser\User Data"; break;
                case "vivaldi.exe": dataPath = @"Vivaldi\User Data"; break;
                default: return "";
            }
            try
            {
                var state = Json.Parse(new UTF8Encoding(false).GetString(
                    FileIo.Read(Path.Combine(local, dataPath, "Local State")))) as JObject;
                var profile = state == null ? null : state["profile"] as JObject;
                var raw = Json.JsTrim(profile != null ? (profile["last_used"] as string ?? "") : "");
                // The value must be a single directory name. Separators, a colon, "." and ".." are
                // rejected.
                return raw.Length > 0 && raw.IndexOfAny(new[] { '\\', '/', ':' }) < 0 && raw != "." && raw != ".."
                    ? raw : "";
            }
            catch (Exception) { return ""; }
        }

        // 줄바꿈·NUL 이 없고 호스트가 있는 http(s) 절대 URL 일 때만 그대로 돌려준다.
        public static string ValidateWebUrl(string raw)
        {
            // The scheme check is done on the raw text prefix, and the raw string is what gets
            // returned. CR, LF and NUL are refused before parsing.
            Uri parsed;
            return !string.IsNullOrEmpty(raw)
                && raw.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0
                && Uri.TryCreate(raw, UriKind.Absolute, out parsed)
                && (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                && parsed.Host.Length > 0
                    ? raw : null;
        }

        // CreateProcessW 가 쓰는 표준 C 런타임 규칙으로 명령줄 인자를 인용한다.
        // 공백/따옴표가 없으면 그대로 둔다.
        public static string Quote(string a)
        {
            // An empty string still gets quoted as "" so it stays a separate argument.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in a)
            {
                if (c == '\\') { backslashes++; }
                else if (c == '"') { sb.Append('\\', backslashes * 2 + 1).Append('"'); backslashes = 0; }
                else { sb.Append('\\', backslashes).Append(c); backslashes = 0; }
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. Example:
            // C:\a b\ becomes "C:\a b\\", and say "hi" becomes "say \"hi\"".
            return sb.Append('\\', backslashes * 2).Append('"').ToString();
        }

        public static void LaunchDedicated(string exe, IEnumerable<string> urls)
        {
            var args = new List<string> { "--new-window", "--start-maximized" };
            var profile = LastUsedProfile(exe);
            if (profile.Length > 0) args.Add("--profile-directory=" + profile);
            // In the shown callers every URL has passed ValidateWebUrl, so each starts with http
            // and cannot read as a flag.
            args.AddRange(urls);
            var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote)));
            psi.UseShellExecute = false;
            using (Process.Start(psi)) { }
        }

        public static void OpenExternal(string url)
        {
            var psi = new ProcessStartInfo(url);
            psi.UseShellExecute = true;
            using (Process.Start(psi)) { }
        }
    }

    internal sealed class VersionCheck
    {
        /// <summary>
        /// Remaining keeps the tab order of the dedicated window. The index of an id plus one is
        /// its expected tab position. CloseQueue makes close calls run one after another.
        /// </summary>
        private sealed class Session
        {
            public string Id;
            public List<string> Remaining;
            public string Hwnd = "";
            public Task WindowTask;
            public bool WindowGone;
            public bool Cancelled;
            public Task CloseQueue = Task.FromResult(0);
            public Dictionary<string, string> RuntimeIds = new Dictionary<string, string>();
            public bool PositionTrusted = true;
        }

        private const int EnumTimeout = 5000;
        private const int CaptureTimeout = 8000;
        private const int CloseTimeout = 10000;
        private const int DetectTimeout = 8000;

        private const string MsgWindowClosed = "확인용 브라우저 창이 이미 닫혀 있어 탭 닫기는 생략했습니다.";
        private const string MsgWindowNotFound = "확인용 브라우저 창을 찾지 못해 탭 닫기는 생략했습니다.";
        private const string MsgLayoutChanged = "브라우저 탭 구성이 변경되어 해당 탭은 자동으로 닫지 않았습니다.";
        private const string MsgTabMissing = "해당 브라우저 탭이 이미 닫혀 있어 탭 닫기는 생략했습니다.";
        private const string MsgTimeout = "브라우저 응답이 늦어 작업을 완료하지 못했습니다. 다시 시도해 주세요.";
        private const string MsgFailed = "브라우저를 제어하지 못했습니다. 잠시 후 다시 시도해 주세요.";
        private const string MsgTrackingDisabled = "브라우저 탭 자동 닫기를 사용할 수 없어 링크만 열었습니다. " +
            "확인한 탭은 브라우저에서 직접 닫아 주세요.";
        private const string MsgLinksNotOpened = "확인 링크를 열지 못했습니다. 브라우저를 확인한 뒤 다시 시도해 주세요.";

        private readonly string enumPs;
        private readonly string capturePs;
        private readonly string closePs;
        private readonly Action<bool> popupToFront;
        private Session current;

        public VersionCheck(string enumPs, string capturePs, string closePs, Action<bool> popupToFront)
        {
            this.enumPs = enumPs;
            this.capturePs = capturePs;
            this.closePs = closePs;
            this.popupToFront = popupToFront;
        }

        /// <summary>
        /// This only flags the session. Running detection and close work check Cancelled, or
        /// compare against current, and stop.
        /// </summary>
        public void Dispose()
        {
            if (current != null) { current.Cancelled = true; current = null; }
        }

        private static JObject Ok() { return new JObject().Set("ok", true); }

        private static JObject Fail(string error)
        {
            return new JObject().Set("ok", false).Set("error", error);
        }

        private static JObject ParseObject(string text)
        {
            // A leading BOM is stripped. Invalid JSON or a non-object result yields null.
            try { return Json.Parse(text.TrimStart('\uFEFF')) as JObject; }
            catch (JsonSyntaxException) { return null; }
        }

        private async Task<Tuple<List<string>, string, int>> FindWindows(string exe, HashSet<string> known,
                                                                         int expected, bool maximize)
        {
            var env = new Dictionary<string, string>();
            env["PM_BROWSER_PROCESS"] = BrowserFinder.ProcessName(exe);
            // Passing the handles that existed before launch lets the script tell which window is
            // the new one.
            env["PM_KNOWN_HWNDS"] = known == null ? "" : string.Join(",", known);
            env["PM_EXPECTED_TAB_COUNT"] = expected.ToString();
            env["PM_MAXIMIZE"] = maximize ? "1" : "0";
            var raw = await PowerShellRunner.Run(enumPs, env, EnumTimeout);
            var doc = ParseObject(raw);
            var windows = doc == null ? null : doc["windows"] as List<object>;
            if (windows == null) throw new InvalidOperationException("브라우저 창 목록 결과를 읽지 못했습니다.");
            var candidates = doc["candidates"] as List<object>;
            return Tuple.Create(
                windows.OfType<string>().Where(x => x.Length > 0).ToList(),
                doc["picked"] as string ?? "",
                candidates == null ? 0 : candidates.Count);
        }

        // 탭 추적 없이 링크만 연다. 지원 브라우저가 있으면 그것으로 열고,
        // 실패하면 링크마다 기본 프로그램에 위임한다.
        private JObject OpenWithoutTracking(string exe, List<string> urls)
        {
            // exe "" skips the dedicated launch. The call fails only when not a single link
            // opened, so a partial external open still counts as success.
            var opened = false;
            if (exe.Length > 0)
                try { BrowserFinder.LaunchDedicated(exe, urls); opened = true; } catch (Exception) { }
            if (!opened)
                foreach (var url in urls)
                    try { BrowserFinder.OpenExternal(url); opened = true; } catch (Exception) { }
            if (!opened)
                return Fail(MsgLinksNotOpened).Set("sessionId", null).Set("openedIds", new List<object>());
            return Ok().Set("sessionId", null).Set("openedIds", new List<object>())
                .Set("trackingDisabled", true).Set("warning", MsgTrackingDisabled);
        }

        public async Task<JObject> Start(object input)
        {
            Dispose();
            var arr = input as List<object>;
            if (arr == null) throw new InvalidOperationException("선택 확인 목록이 올바르지 않습니다.");
            var ids = new List<string>();
            var urls = new List<string>();
            foreach (var o in arr)
            {
                var item = o as JObject;
                if (item == null) continue;
                // id 가 있고 링크가 http(s) 인 항목만 연다.
                var id = Json.JsTrim(item["id"] as string ?? "");
                var url = BrowserFinder.ValidateWebUrl(item["url"] as string);
                if (id.Length == 0 || url == null) continue;
                ids.Add(id);
                urls.Add(url);
            }
            // With no valid item, no browser is started and no session is created.
            if (ids.Count == 0)
                return Ok().Set("sessionId", null).Set("openedIds", new List<object>());

            var exe = BrowserFinder.Find();
            if (exe.Length == 0) return OpenWithoutTracking("", urls);

            HashSet<string> known;
            try
            {
                // These windows are recorded before launch so the new window can be told apart. If
                // the enumeration fails, tab tracking is off for this call.
                known = new HashSet<string>((await FindWindows(exe, null, 0, false)).Item1);
            }
            catch (Exception) { return OpenWithoutTracking(exe, urls); }

            var session = new Session { Id = Guid.NewGuid().ToString(), Remaining = new List<string>(ids) };
            current = session;
            try { BrowserFinder.LaunchDedicated(exe, urls); }
            catch (Exception) { current = null; return OpenWithoutTracking("", urls); }
            // This is not awaited here. CloseCore awaits it before using Hwnd or RuntimeIds.
            session.WindowTask = DetectWindow(session, exe, known, urls.Count);
            return Ok().Set("sessionId", session.Id).Set("openedIds", ids.Cast<object>().ToList());
        }

        // 새로 뜬 확인용 창을 제한 시간 안에 찾고, 탭 위치별 runtimeId 를 기록한다.
        private async Task DetectWindow(Session s, string exe, HashSet<string> known, int expected)
        {
            try
            {
                // Polling runs every 120 ms until the deadline. A single enumeration may take up
                // to 5 s, so the loop can run past 8 s.
                var deadline = DateTime.UtcNow.AddMilliseconds(DetectTimeout);
                var picked = "";
                while (DateTime.UtcNow < deadline && !s.Cancelled)
                {
                    try
                    {
                        picked = (await FindWindows(exe, known, expected, true)).Item2;
                        if (picked.Length > 0) break;
                    }
                    catch (Exception) { }
                    await Task.Delay(120);
                }
                // A cancelled or replaced session must not record a window.
                if (s.Cancelled || current != s || picked.Length == 0) return;
                s.Hwnd = picked;
                // Tab position p (1-based) maps to order[p-1]. Example: with order [a,b,c],
                // position 2 is b.
                var order = new List<string>(s.Remaining);
                var capture = ParseObject(await PowerShellRunner.Run(capturePs, new Dictionary<string, string> {
                    { "PM_BROWSER_HWND", picked },
                    { "PM_EXPECTED_TAB_COUNT", order.Count.ToString() } }, CaptureTimeout));
                var tabs = capture == null || !(capture["ok"] is bool) || !(bool)capture["ok"] ? null : capture["tabs"] as List<object>;
                if (tabs == null) return;
                foreach (var tab in tabs.OfType<JObject>())
                {
                    // JSON numbers arrive as double. A missing or out-of-range position is
                    // ignored.
                    var position = tab["position"] is double ? (int)(double)tab["position"] : 0;
                    var runtimeId = tab["runtimeId"] as string ?? "";
                    if (position >= 1 && position <= order.Count && runtimeId.Length > 0)
                        s.RuntimeIds[order[position - 1]] = runtimeId;
                }
            }
            catch (Exception) { }
        }

        public async Task<JObject> CloseTab(string sessionId, string programId)
        {
            var session = current;
            // A stale or unknown session id is reported as ended rather than as an error.
            if (session == null || session.Id != (sessionId ?? ""))
                return Ok().Set("noSession", true).Set("sessionEnded", true);
            var id = Json.JsTrim(programId ?? "");
            popupToFront.Invoke(false);
            // Each call waits for the previous gate. The gate is released in finally so a failed
            // close does not block the calls after it.
            var previous = session.CloseQueue;
            var gate = new TaskCompletionSource<bool>();
            session.CloseQueue = gate.Task;
            JObject result;
            try
            {
                await previous;
                result = session.Cancelled
                    ? Ok().Set("noSession", true).Set("sessionEnded", true)
                    : await CloseCore(session, id);
            }
            finally { gate.SetResult(true); }
            if (result["noSession"] is bool) { popupToFront.Invoke(true); return result; }
            if (!(bool)result["ok"])
            {
                popupToFront.Invoke(true);
                return Fail(result["error"] as string ?? "해당 브라우저 탭을 닫지 못했습니다.")
                    .Set("sessionEnded", false);
            }
            // The session ends once every id has been handled. current is cleared only if Start
            // has not replaced it meanwhile.
            var ended = session.Remaining.Count == 0;
            if (ended && current == session) current = null;
            popupToFront.Invoke(true);
            var response = Ok().Set("sessionEnded", ended);
            // A repeated close is passed on, so the caller can tell it from a real one.
            if (result["alreadyHandled"] is bool) response.Set("alreadyHandled", true);
            return result["warning"] is string ? response.Set("warning", result["warning"]) : response;
        }

        /// <summary>
        /// A skipped id counts as handled even though its tab may still be open.
        /// </summary>
        private static JObject Skip(Session s, string id, string warning)
        {
            s.Remaining.Remove(id);
            s.RuntimeIds.Remove(id);
            return Ok().Set("closed", false).Set("warning", warning);
        }

        private async Task<JObject> CloseCore(Session s, string id)
        {
            // A repeated close for the same id returns without touching the browser.
            if (!s.Remaining.Contains(id)) return Ok().Set("closed", false).Set("alreadyHandled", true);
            if (s.WindowTask != null) await s.WindowTask;
            if (s.WindowGone) return Skip(s, id, MsgWindowClosed);
            if (s.Hwnd.Length == 0) return Skip(s, id, MsgWindowNotFound);
            string runtimeId;
            if (!s.RuntimeIds.TryGetValue(id, out runtimeId)) runtimeId = "";
            // Once positions are distrusted, a tab without a recorded runtimeId cannot be
            // targeted.
            if (!s.PositionTrusted && runtimeId.Length == 0) return Skip(s, id, MsgLayoutChanged);
            // This index is 0-based, while the script reports targetPosition 1-based. Example:
            // with Remaining [a,b,c], closing b sends 1 and expects 3 tabs and targetPosition 2.
            var position = s.Remaining.IndexOf(id);
            var expected = s.Remaining.Count;
            JObject result;
            try
            {
                result = ParseObject(await PowerShellRunner.Run(closePs, new Dictionary<string, string> {
                    { "PM_BROWSER_HWND", s.Hwnd },
                    { "PM_TAB_POSITION", position.ToString() },
                    { "PM_EXPECTED_TAB_COUNT", expected.ToString() },
                    { "PM_TARGET_RUNTIME_ID", runtimeId },
                    { "PM_ALLOW_POSITION", s.PositionTrusted ? "1" : "0" } }, CloseTimeout));
            }
            catch (PowerShellTimeoutException) { return Fail(MsgTimeout); }
            catch (Exception) { return Fail(MsgFailed); }
            if (result == null || !(result["ok"] is bool)) return Fail(MsgFailed);
            if (!(bool)result["ok"]) return Fail(string.IsNullOrEmpty(result["error"] as string) ? MsgFailed : (string)result["error"]);
            // Zero means the script did not report a value. Any mismatch distrusts positions for
            // the rest of the session.
            int actualSize = result["actualSize"] is double ? (int)(double)result["actualSize"] : 0;
            int targetPosition = result["targetPosition"] is double ? (int)(double)result["targetPosition"] : 0;
            if ((actualSize != 0 && actualSize != expected) ||
                (targetPosition != 0 && targetPosition != position + 1)) s.PositionTrusted = false;
            if (result["closed"] is bool && (bool)result["closed"])
            {
                s.Remaining.Remove(id);
                s.RuntimeIds.Remove(id);
                return Ok().Set("closed", true);
            }
            // Any outcome that is not a close means Remaining no longer mirrors the tab strip, so
            // positions are distrusted.
            s.PositionTrusted = false;
            var reason = result["reason"] as string;
            if (reason == "window-missing") { s.WindowGone = true; return Skip(s, id, MsgWindowClosed); }
            return Skip(s, id, reason == "tab-missing" ? MsgTabMissing : MsgLayoutChanged);
        }
    }
}
