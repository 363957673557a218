using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PortableUpdateManager
{
    // ------------------------------------------------------------------
    //  명령줄 시작점: merge (3방향 DB 병합), check (버전 확인 브라우저 제어)
    // ------------------------------------------------------------------
    internal static class Program
    {
        private const string Usage = "사용법: PortableUpdateManager merge KNOWN THEIRS MINE [OWN]\n" +
                                     "        PortableUpdateManager check ITEMS";

        public static async Task<int> Main(string[] args)
        {
            try
            {
                if (args.Length >= 4 && args.Length <= 5 && args[0] == "merge")
                {
                    var own = args.Length == 5 ? new OwnChanges((JObject)ReadJson(args[4])) : null;
                    var merged = DbMerge.Merge((JObject)ReadJson(args[1]), (JObject)ReadJson(args[2]),
                                               (JObject)ReadJson(args[3]), own);
                    Console.WriteLine(Json.Stringify(merged, 2));
                    return 0;
                }
                if (args.Length == 2 && args[0] == "check")
                {
                    await Check(ReadJson(args[1]));
                    return 0;
                }
            }
            catch (InvalidOperationException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            Console.Error.WriteLine(Usage);
            return 2;
        }

        // 선택한 프로그램의 링크를 확인용 창에 열고, stdin 에서 한 줄에 하나씩 받은 id 의 탭을 닫는다.
        private static async Task Check(object items)
        {
            var check = new VersionCheck(Script("enum"), Script("capture"), Script("close"), toFront =>
            {
                // The console has no popup window to raise.
            });
            try
            {
                var result = await check.Start(items);
                Console.WriteLine(Json.Stringify(result, 0));
                var sessionId = result["sessionId"] as string;
                string line;
                while (sessionId != null && (line = Console.ReadLine()) != null)
                {
                    result = await check.CloseTab(sessionId, line);
                    Console.WriteLine(Json.Stringify(result, 0));
                    if ((bool)result["sessionEnded"]) break;
                }
            }
            finally { check.Dispose(); }
        }

        /// <summary>
        /// An embedded script from Scripts/, with the shared part of common.ps1 in front.
        /// </summary>
        internal static string Script(string name)
        {
            var text = "";
            foreach (var part in new[] { "common", name })
                using (var stream = typeof(Program).Assembly.GetManifestResourceStream("PortableUpdateManager.Scripts." + part + ".ps1"))
                using (var reader = new StreamReader(stream, Encoding.UTF8)) text += reader.ReadToEnd() + "\n";
            return text;
        }

        /// <summary>
        /// A file that cannot be read or parsed becomes a one-line message naming that file.
        /// </summary>
        private static object ReadJson(string path)
        {
            try { return Json.Parse(new UTF8Encoding(false).GetString(FileIo.Read(path))); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new InvalidOperationException("파일을 읽지 못했습니다: " + path);
            }
            catch (JsonSyntaxException ex) { throw new InvalidOperationException(path + ": " + ex.Message); }
        }
    }
}
