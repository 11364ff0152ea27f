/*
 * Starts the built executeLPA.exe under mono with a command and its files, waits for it to exit,
 * and reads back the results.txt it writes under EMDS8_Projects/Server/LPA in HOME.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace executeLPA.Tests
{
    // The built executeLPA.exe, started under mono as the viewer starts it, with HOME set to a new folder.
    public class ProgramTests
    {
        static string Run(string arguments)
        {
            // Each run gets a fresh folder, so a test never reads results that an earlier run left
            // behind.
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ProcessStartInfo start = new ProcessStartInfo("mono", "executeLPA.exe " + arguments);
            start.UseShellExecute = false;
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            start.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(start))
                process.WaitForExit();
            // This throws if the program wrote no results file.
            return File.ReadAllText(Path.Combine(home, "EMDS8_Projects", "Server", "LPA", "results.txt"));
        }

        [Fact]
        public void GetQuestionsWritesTheQuestionIds()
        {
            Assert.Equal("slope;;;cover;;;", Run("getQuestions examples/erosion.pl"));
            // A missing model yields an empty file, not error text.
            Assert.Equal("", Run("getQuestions examples/missing.pl"));
        }

        [Fact]
        public void ProcesslpaWritesEachRowsConclusion()
        {
            DataTable table = new DataTable();
            // The output is DataTable XML with one row per plot.
            table.ReadXml(new StringReader(Run("processlpa examples/plots.xml examples/erosion.ids examples/erosion.pl")));
            Assert.Equal(new[] { "High risk", "Low risk", "Medium risk", "Low risk", "FAIL" },
                table.Rows.Cast<DataRow>().Select(r => (string)r["result"]));
        }
    }
}
