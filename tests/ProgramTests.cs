using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WorkshopStub;
using Xunit;

namespace WorkshopParser.Tests
{
    // One class: the tests share the working folder and the console.
    public class ProgramTests
    {
        /// <summary>
        /// Invokes the static entry point by reflection, with args as its single parameter, and
        /// returns everything it printed; directory and console are restored even when Main throws.
        /// </summary>
        private static string RunMain(string folder, params string[] args)
        {
            string before = Environment.CurrentDirectory;
            var output = new StringWriter();
            var console = Console.Out;
            Environment.CurrentDirectory = folder;
            Console.SetOut(output);
            try
            {
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e) when (e.InnerException is InvalidOperationException)
            {
                // Console.ReadKey, with input redirected as under the test runner.
            }
            finally
            {
                Console.SetOut(console);
                Environment.CurrentDirectory = before;
            }
            return output.ToString();
        }

        private static string NewFolder()
        {
            // GetRandomFileName creates nothing on disk, so each test starts in its own empty
            // folder and never sees another test's mods.json.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        // Runs the scrape against the stand-in serving the items file; a scrape that has not ended
        // within a minute fails.
        private static string Scrape(string folder, string items)
        {
            // The constructor reads the items file at once, so it must be fully written before
            // this call.
            var server = new WorkshopServer(items);
            server.Start();
            Environment.SetEnvironmentVariable("WORKSHOP_URL", "http://localhost/workshop/browse/?appid=636480");
            try
            {
                // Runs on a pool thread so the wait below can time out; after a timeout the task
                // keeps running with the console and folder still swapped.
                var run = Task.Run(() => RunMain(folder));
                Assert.True(run.Wait(TimeSpan.FromMinutes(1)), "the scrape did not end");
                return run.Result;
            }
            finally
            {
                Environment.SetEnvironmentVariable("WORKSHOP_URL", null);
                server.Stop();
            }
        }

        [Fact]
        public void ListPrintsEachRecordOfModsJson()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "mods.json"),
                "{\"name\":\"Tanks\",\"type\":\"Units\",\"size\":\"1.5 MB\",\"img\":\"i1\",\"id\":\"11\",\"author\":\"ann\"},"
                + "{\"name\":\"Island\",\"type\":\"Maps\",\"size\":\"20 KB\",\"img\":\"i2\",\"id\":\"22\",\"author\":\"bob\"},");

            // Trimming \r makes the check hold for either line ending; the trailing "" comes from
            // the newline after the last record.
            var lines = RunMain(folder, "json").Split('\n').Select(line => line.TrimEnd('\r')).ToArray();

            // Each record prints as name, type, size and id joined by spaces; img and author are
            // left out.
            Assert.Equal(new[] { "Tanks Units 1.5 MB 11", "Island Maps 20 KB 22", "" }, lines);
        }

        [Fact]
        public void ScrapeWritesOneRecordPerItemAndEnds()
        {
            string folder = NewFolder();
            string items = Path.Combine(folder, "items.tsv");
            // Ids 1001 to 1032 with item 3 typeless, so its details page has no type block and the
            // size sits one div earlier; with 1033 added, 33 items span two browse pages of 30 and
            // 3.
            File.WriteAllLines(items, Enumerable.Range(1, 32).Select(i => (1000 + i) + "\tMod " + i + "\tauthor" + i
                + "\t" + (i == 3 ? "" : "Maps") + "\t" + i + " MB"));
            File.AppendAllText(items, "1033\tC&C Bob's \"Big\" Tanks\tcarl\tUnits\t33 MB\n");
            Scrape(folder, items);

            var records = JArray.Parse("[" + File.ReadAllText(Path.Combine(folder, "mods.json")) + "]");
            // Ids must come back in file order across both pages: 1001 to 1030, then 1031 to 1033.
            Assert.Equal(Enumerable.Range(1001, 33).Select(id => id.ToString()), records.Select(r => (string)r["id"]));
            // records[30] is id 1031, the first item of page two; img is the preview URL from the
            // browse page.
            Assert.Equal("{\"name\":\"Mod 31\",\"type\":\"Maps\",\"size\":\"31 MB\",\"img\":\"http://localhost/preview/1031.jpg\",\"id\":\"1031\",\"author\":\"author31\"}",
                records[30].ToString(Newtonsoft.Json.Formatting.None));
            // For the title C&C Bob's "Big" Tanks, the expected name keeps only " Bobs Big Tanks".
            Assert.Equal(" Bobs Big Tanks", (string)records[32]["name"]);
            // Item 1003 has no type: the record says "none" and the size is still read from the
            // shifted path.
            Assert.Equal("none", (string)records[2]["type"]);
            Assert.Equal("3 MB", (string)records[2]["size"]);
        }

        [Fact]
        public void ScrapeOfFewerThanThirtyItemsEndsAtTheirCount()
        {
            string folder = NewFolder();
            string items = Path.Combine(folder, "items.tsv");
            // Five items fit on one page whose range line reads Showing 1-5 of 5 entries.
            File.WriteAllLines(items, Enumerable.Range(1, 5).Select(i => (1000 + i) + "\tMod " + i + "\tauthor" + i + "\tMaps\t1 MB"));

            string output = Scrape(folder, items);

            var records = JArray.Parse("[" + File.ReadAllText(Path.Combine(folder, "mods.json")) + "]");
            Assert.Equal(5, records.Count);
            Assert.Contains("4/5\n", output);
        }
    }
}
