/*
 * Runs Program.Main inside the test process with the console redirected, and checks the merge
 * command end to end. Three files go in and the merged JSON comes out on stdout with exit code 0.
 * An unreadable or malformed file gives exit code 1 and one line on stderr, and a wrong argument
 * count gives 2. Each test writes its files into a fresh temporary folder.
 */
using System;
using System.IO;
using Xunit;

// Program tests swap the console, and the check tests change PATH and other variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortableUpdateManager.Tests
{
    public class ProgramTests
    {
        /// <summary>Runs the program in-process and returns its exit code, stdout and stderr.</summary>
        internal static Tuple<int, string, string> Run(string input, params string[] args)
        {
            var stdout = new StringWriter();
            var stderr = new StringWriter();
            // The current streams are saved first so the finally block can restore them even when
            // Main throws. Without that, later tests would keep writing into these writers.
            var oldIn = Console.In;
            var oldOut = Console.Out;
            var oldError = Console.Error;
            Console.SetIn(new StringReader(input));
            Console.SetOut(stdout);
            Console.SetError(stderr);
            // Main returns a task. Result blocks until it finishes and wraps any exception in an
            // AggregateException.
            try { return Tuple.Create(Program.Main(args).Result, stdout.ToString(), stderr.ToString()); }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }

        internal static string WriteFile(string dir, string name, string json)
        {
            var path = Path.Combine(dir, name);
            // Uses the same single-quote convention as the merge tests.
            File.WriteAllText(path, json.Replace('\'', '"'));
            return path;
        }

        [Fact]
        public void MergeCommandPrintsTheMergedDatabase()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var a = "{'id':'a','name':'A','category':'c','version':'1','url':''}";
            var b = "{'id':'b','name':'B','category':'c','version':'1','url':''}";
            var known = WriteFile(dir, "known.json", "{'programs':[" + a + "," + b + "],'settings':{}}");
            // a changes to version 2 remotely and b to version 3 locally. r is new remotely and m
            // is new locally.
            var theirs = WriteFile(dir, "theirs.json", "{'programs':[" + a.Replace("'1'", "'2'") + "," + b +
                                   ",{'id':'r','name':'R','category':'c','version':'1','url':''}],'settings':{}}");
            var mine = WriteFile(dir, "mine.json", "{'programs':[" + a + "," + b.Replace("'1'", "'3'") +
                                 ",{'id':'m','name':'M','category':'c','version':'1','url':''}],'settings':{},'dataVersion':5}");
            var result = Run("", "merge", known, theirs, mine);
            Assert.Equal(0, result.Item1);
            var merged = (JObject)Json.Parse(result.Item2);
            // The expected order puts the locally added m ahead of the remote r.
            Assert.Equal("a:2,b:3,m:1,r:1", DbMergeTests.Summary(merged));
            Assert.Equal(5.0, merged["dataVersion"]);
        }

        [Fact]
        public void BadInputGivesOneLineAndAnExitCode()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var good = WriteFile(dir, "good.json", "{'programs':[],'settings':{}}");
            var missing = Path.Combine(dir, "missing.json");
            var result = Run("", "merge", good, missing, good);
            Assert.Equal(1, result.Item1);
            // The message names the missing file and ends with a single newline.
            Assert.Equal("파일을 읽지 못했습니다: " + missing + Environment.NewLine, result.Item3);
            result = Run("", "merge", good, WriteFile(dir, "bad.json", "{'programs':"), good);
            Assert.Equal(1, result.Item1);
            Assert.StartsWith(Path.Combine(dir, "bad.json") + ": JSON", result.Item3);
            // With only one file argument given, the exit code is 2.
            Assert.Equal(2, Run("", "merge", good).Item1);
        }
    }
}
