/*
 * Runs the AgentOutputCompiler program in-process against temporary folders of generated CSV
 * files, then reads the resulting workbook with EPPlus to check its sheets, chart series, defined
 * names and cell values. Folder writes the CSVs into a new folder. RunIn makes that folder the
 * current directory and calls the program's entry point. Open reads the output file back. The
 * program works on the current directory, so each test calls these in the order Folder, RunIn,
 * Open.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using Xunit;

namespace AgentOutputCompiler.Tests
{
    // One class: each test changes the current directory, so they must not run in parallel.
    public class ProgramTests
    {
        // Rows 1-14 filler, row 15 the categories, then the given rows.
        static string Csv(params string[] rows) =>
            string.Join("\n", Enumerable.Repeat("a,b", 14).Append("h,h,Jan,Feb,Mar").Concat(rows));

        static string RunIn(string folder)
        {
            var before = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            // The entry point is found by assembly name and given an empty argument array;
            // restoring the directory in finally keeps later tests in the original directory even
            // if the program throws.
            try { Assembly.Load("AgentOutputCompiler").EntryPoint.Invoke(null, new object[] { new string[0] }); }
            finally { Directory.SetCurrentDirectory(before); }
            // Returning the folder lets calls nest, as the second-run test does.
            return folder;
        }

        static string Folder(params (string Name, string Text)[] csvs)
        {
            // Each call gets a fresh temp subdirectory, so no earlier output is in it.
            var folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var csv in csvs)
                File.WriteAllText(Path.Combine(folder, csv.Name), csv.Text);
            return folder;
        }

        static ExcelPackage Open(string folder, string name = "Agent Comparison.xlsx") =>
            new ExcelPackage(new FileInfo(Path.Combine(folder, name)));

        [Fact]
        public void CompilesEachCsvIntoASheetAndAChartSeries()
        {
            var folder = RunIn(Folder(
                ("one.csv", Csv("t,text,1.5,=C16*2,3", "t,t,4,5,6")),
                ("2 two.csv", Csv("t,t,7,8,9", "t,t,1,2,3", "t,t,10,11,12"))));

            using var package = Open(folder);
            Assert.Equal(new[] { "Charts", "file 1", "file 2" }, package.Workbook.Worksheets.Select(s => s.Name));
            var chart = (ExcelChart)package.Workbook.Worksheets["Charts"].Drawings.Single();
            Assert.Equal(eChartType.LineMarkers, chart.ChartType);
            Assert.Equal(2, chart.Series.Count);

            foreach (ExcelChartSerie serie in chart.Series)
            {
                // Headers are expected as "csv name : sheet name"; the sheet part selects the
                // worksheet to check.
                var parts = serie.Header.Split(" : ");
                var sheet = package.Workbook.Worksheets[parts[1]];
                // one.csv has data rows 16 and 17, while the other file has rows 16 to 18, so each
                // series should point at its file's final row.
                var last = parts[0] == "one.csv" ? 17 : 18;
                // The test expects the defined-name prefix for "2 two.csv" to be "_2_two.csv".
                var name = last == 17 ? "one.csv" : "_2_two.csv";
                Assert.Equal(parts[0], sheet.Cells["E1"].Value);
                Assert.Equal($"'{sheet.Name}'!$C${last}:$E${last}", serie.Series);
                Assert.Equal($"'{sheet.Name}'!$C$15:$E$15", serie.XSeries);
                Assert.Equal(serie.Series, package.Workbook.Names[name + "RANGE"].FullAddress);
                Assert.Equal(serie.XSeries, package.Workbook.Names[name + "SERIES"].FullAddress);
                if (last == 17)
                {
                    // Row 16 of one.csv checks that a number is stored as a double, plain text
                    // stays text, and a leading "=" becomes a formula.
                    Assert.Equal(1.5, sheet.Cells["C16"].Value);
                    Assert.Equal("text", sheet.Cells["B16"].Value);
                    Assert.Equal("=C16*2", sheet.Cells["D16"].Formula);
                }
            }
        }

        [Fact]
        public void ASecondRunWritesTheNextFreeName()
        {
            // The second run finds Agent Comparison.xlsx already present, so it must write "(2)";
            // E16 holds 3 from the row "t,t,1,2,3".
            var folder = RunIn(RunIn(Folder(("one.csv", Csv("t,t,1,2,3")))));

            Assert.True(File.Exists(Path.Combine(folder, "Agent Comparison.xlsx")));
            using var package = Open(folder, "Agent Comparison (2).xlsx");
            Assert.Equal(3.0, package.Workbook.Worksheets["file 1"].Cells["E16"].Value);
        }

        [Fact]
        public void ParsesNumbersInvariantlyUnderAnyCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as the decimal separator, so culture-dependent parsing of "16.5"
            // would not give 16.5.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var folder = RunIn(Folder(("one.csv", Csv("t,t,16.5,2,3"))));
                using var package = Open(folder);
                Assert.Equal(16.5, package.Workbook.Worksheets["file 1"].Cells["C16"].Value);
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }
    }
}
