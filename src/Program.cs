/*
 * Gathers the CSV files in the current directory into a new Excel workbook, one worksheet each,
 * and draws one line chart on a "Charts" sheet with a series per file. Main first picks an output
 * name not yet taken, then copies each CSV into cells, registers two workbook names per file for
 * the series values and categories, saves, and opens the result through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;

namespace AgentOutputCompiler
{
    class Program
    {
        static void Main(string[] args)
        {
            // The base name is tried first; after that, counter yields "Agent Comparison
            // (2).xlsx", then "(3)", and so on until a name is free.
            int counter = 2;
            FileInfo outputFile = null;
            do
            {
                if (outputFile == null)
                    outputFile = new FileInfo("Agent Comparison.xlsx");
                else
                    outputFile = new FileInfo($"Agent Comparison ({counter++}).xlsx");
            } while (outputFile.Exists);

            using (var package = new ExcelPackage())
            {
                var chartsWorksheet = package.Workbook.Worksheets.Add("Charts");
                var chart = chartsWorksheet.Drawings.AddChart("TestChart", eChartType.LineMarkers);
                chart.To.Row = 35;
                chart.To.Column = 26;
                
                int fileCounter = 1;
                foreach (var file in Directory.EnumerateFiles(".", "*.csv"))
                {
                    var fileInfo = new FileInfo(file);
                    var worksheet = package.Workbook.Worksheets.Add($"file {fileCounter++}");

                    // The file name goes in E1 before the CSV is read, so a fifth field in the
                    // CSV's first line overwrites it.
                    worksheet.Cells[1, 5].Value = fileInfo.Name;

                    var text = File.ReadAllLines(file);
                    int lineCounter = 1;
                    foreach (var line in text)
                    {
                        int columnCounter = 1;
                        // Fields are split on every comma with no handling of quotes, so a quoted
                        // field holding a comma spans two cells.
                        foreach (var column in line.Split(','))
                        {
                            // A field starting with "=" is stored as a formula, a field that
                            // parses as a number as a double, and anything else as text.
                            if (column.StartsWith("="))
                                worksheet.Cells[lineCounter, columnCounter].Formula = column;
                            else
                            {
                                // Numbers are parsed with the invariant culture, so "16.5" is 16.5 everywhere.
                                if (double.TryParse(column, NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                                    worksheet.Cells[lineCounter, columnCounter].Value = result;
                                else
                                    worksheet.Cells[lineCounter, columnCounter].Value = column;
                            }
                            columnCounter++;
                        }
                        lineCounter++;
                    }

                    var startColumn = 3;
                    // E1 is always set, so Dimension is not null here and to is at least column 5.
                    var to = worksheet.Dimension.End.Column;
                    // After 20 lines lineCounter is 21, so this selects row 20, the last.
                    lineCounter -= 1;
                    var values = new ExcelAddress(lineCounter, startColumn, lineCounter, to);
                    // Categories come from row 15 of every file, across the same columns C to to
                    // as the values.
                    var categories = new ExcelAddress(15, startColumn, 15, to);

                    // The first range supplies the plotted values and row 15 supplies the
                    // categories. Each range is named after its file.
                    // "_" stands for each character that a name can't hold, and goes before a first
                    // character that can't start one.
                    var name = Regex.Replace(fileInfo.Name, @"^(?=[^\p{L}_])|[^\w.]", "_");
                    // For example "1 run.csv" becomes "_1_run.csv", giving the names
                    // "_1_run.csvRANGE" and "_1_run.csvSERIES".
                    var serie = chart.Series.Add(
                        package.Workbook.Names.Add($"{name}RANGE", worksheet.Cells[values.Address]),
                        package.Workbook.Names.Add($"{name}SERIES", worksheet.Cells[categories.Address])
                    );
                    serie.Header = $"{fileInfo.Name} : {worksheet.Name}";
                }

                package.SaveAs(outputFile);
            }

            // UseShellExecute lets the workbook open in whatever application the system associates
            // with .xlsx.
            Process.Start(new ProcessStartInfo(outputFile.FullName) { UseShellExecute = true });
        }

    }
}
