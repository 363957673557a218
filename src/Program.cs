using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PortableUpdateManager
{
    // ------------------------------------------------------------------
    //  명령줄 시작점: merge (3방향 DB 병합)
    // ------------------------------------------------------------------
    internal static class Program
    {
        private const string Usage = "사용법: PortableUpdateManager merge KNOWN THEIRS MINE [OWN]";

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
            }
            catch (InvalidOperationException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            Console.Error.WriteLine(Usage);
            return 2;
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
