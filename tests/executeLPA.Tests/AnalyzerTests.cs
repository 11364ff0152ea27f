/*
 * Drives VisiruleAnalyzer and the IntServer engine with the erosion.pl model, the plots.xml rows
 * and the erosion.ids mapping from the examples folder beside the test binary. Most tests begin
 * with Plots, which reloads erosion.pl into the shared analyzer, and then run rows and check the
 * conclusions, the recorded paths or the drawn chart. One test loads its own model into the same
 * analyzer, so the others depend on that reload. The colour helpers are checked as static
 * functions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using executeLPA;
using Xunit;

namespace executeLPA.Tests
{
    // VisiruleAnalyzer's finalizer halts the one shared engine: these tests share one analyzer and run in turn.
    public class AnalyzerTests
    {
        static readonly VisiruleAnalyzer analyzer = new VisiruleAnalyzer();
        static readonly string examples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "examples");
        /// <summary>
        /// Read once, when the class is first used; the small-model test below gives the same kind
        /// of list, one entry per column in column order, with none against column x.
        /// </summary>
        static readonly List<string> mapping = File.ReadAllLines(Path.Combine(examples, "erosion.ids")).ToList();

        static DataTable Plots()
        {
            // Reloading on every call replaces any model that another test left loaded.
            analyzer.loadFiles(Path.Combine(examples, "erosion.pl"));
            DataTable plots = new DataTable();
            plots.ReadXml(Path.Combine(examples, "plots.xml"));
            return plots;
        }

        static List<string> Schema(DataTable table)
        {
            return table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        }

        [Fact]
        public void VisiruleImageDrawsTheChartWithTheRowsPaths()
        {
            DataTable plots = Plots();
            analyzer.runAgainstTable(plots, Schema(plots), mapping);
            // The chart reflects the last run, which here is every row of plots.xml.
            Bitmap image = (Bitmap)analyzer.visiruleImage();
            Assert.Equal(new Size(425, 355), image.Size);
            // Two fixed pixels pin the drawing, so a change to the chart's layout or colours
            // breaks these checks.
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), image.GetPixel(13, 193).ToArgb());
            Assert.NotEqual(Color.AliceBlue.ToArgb(), image.GetPixel(74, 55).ToArgb());
        }

        [Fact]
        public void RunAgainstRowGivesTheRowsConclusion()
        {
            DataTable plots = Plots();
            Assert.Equal("Medium risk", analyzer.runAgainstRow(plots.Rows[2], Schema(plots), mapping).Rows[0]["result"]);
            plots.Rows[2]["slope"] = DBNull.Value;
            // With slope cleared, the engine fails at initGoal, and the error comes back as the
            // result text rather than as an exception.
            Assert.StartsWith("ERROR initGoal Error: ", (string)analyzer.runAgainstRow(plots.Rows[2], Schema(plots), mapping).Rows[0]["result"]);
        }

        [Fact]
        public void GetPathsGivesTheRecordedPathsShareAndBoxCentres()
        {
            DataTable plots = Plots();
            analyzer.runAgainstRow(plots.Rows[0], Schema(plots), mapping);
            Assert.Equal("T00000291.0\u000270\u000225\u000270\u000285\u000270\u0002145\u000270\u0002205", analyzer.getPaths());
        }

        [Fact]
        public void RowsAreRunByNumberListCodeAndNoneRules()
        {
            string model = Path.Combine(Path.GetTempPath(), "rules.pl");
            File.WriteAllText(model, "box(s, start, 0, 0, 9, 9, s). box(n, integer_input, 0, 0, 9, 9, n).\n" +
                "box(big, expression, 0, 0, 9, 9, '> 5'). box(q, multiple_choice, 0, 0, 9, 9, q).\n" +
                "box(b, expression, 0, 0, 9, 9, b). box(c, code, 0, 0, 9, 9, 'atom(b)'). box(yes, end, 0, 0, 9, 9, 'big with b').\n" +
                "link(s, n). link(n, big). link(big, q). link(q, b). link(b, c). link(c, yes).\n");
            analyzer.loadFiles(model);
            DataTable rows = new DataTable();
            foreach (string column in new[] { "x", "n", "q" })
                rows.Columns.Add(column);
            rows.Rows.Add("b", "10", "a, b");
            rows.Rows.Add("b", "10", "a");
            rows.Rows.Add("b", "3", "b");
            // Row one reaches the end box's text; row two differs only in q lacking b, and row
            // three has n at 3, which is not above 5.
            DataTable result = analyzer.runAgainstTable(rows, Schema(rows), new List<string> { "none", "n", "q" });
            Assert.Equal(new[] { "big with b", "FAIL", "FAIL" }, result.Rows.Cast<DataRow>().Select(r => (string)r["result"]));
        }

        [Fact]
        public void TellGoalGivesTheOpenGoalItsInput()
        {
            IntServer engine = IntServer.Instance;
            Assert.True(engine.loadProlog() > 0);
            // The order matters: tellGoal feeds the text that read(X) consumes, callGoal runs the
            // goal, and exitGoal closes it.
            engine.initGoal("read(X), write(X). ");
            engine.tellGoal("hello. ");
            Assert.Equal("T0000005hello", engine.callGoal());
            engine.exitGoal();
        }

        [Fact]
        public void ColoursComeFromHueSaturationAndValueOrLightness()
        {
            // Hue is a fraction of the circle, with 0 as red and 4/6 as blue; the last argument
            // becomes alpha unchanged.
            Assert.Equal(Color.FromArgb(128, 255, 0, 0), VisiruleAnalyzer.ColorFromHSV(0, 1, 1, 128));
            Assert.Equal(Color.FromArgb(255, 0, 0, 255), VisiruleAnalyzer.ColorFromHSV(4.0 / 6, 1, 1, 255));
            Assert.Equal(Color.FromArgb(255, 0, 255, 0), VisiruleAnalyzer.ColorFromHSL(1.0 / 3, 1, 0.5, 255));
        }
    }
}
