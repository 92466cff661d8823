// The export jobs: a new workbook, the update of an existing one, and the export dropdowns.
namespace Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.XPath;
    using ClosedXML.Excel;
    using Microsoft.Office.InfoPath;
    using Xunit;
    using static Forms;

    public class ExportTests
    {
        /// <summary>
        /// XPath of the workbook path field in the main data; the tests write a file path here
        /// through Set.
        /// </summary>
        private const string Location = "/my:ReportBuilder/my:Export/my:WorkbookLocation";
        /// <summary>
        /// XPath of the sheet mapping rows; a row pairs a result name such as Orders-1 with a
        /// target sheet and a defined name for the block.
        /// </summary>
        private const string Mapping = "/my:ReportBuilder/my:Export/my:SheetMappings/my:SheetMapping";

        // Three results as the query job leaves them, the last one with no matching documents.
        private static XmlFormHostItem FormWithResults()
        {
            XmlFormHostItem form = Open();
            XPathNavigator results = form.Node("QueryResults", "/Results");
            // Sheet names are built from docTypeName and queryNum, so this result is expected as
            // sheet Orders-1 with a header row and two data rows.
            results.AppendChild("<rows show=\"false\" queryNum=\"1\" docTypeName=\"Orders\"><row><Product>Fig</Product><Qty>5</Qty></row>"
                + "<row><Product>Pear</Product><Qty>3</Qty></row></rows>");
            // The long type name checks trimming: the test expects only its first 20 characters,
            // CustomersOfTheNorthR, before the dash and query number.
            results.AppendChild("<rows show=\"false\" queryNum=\"2\" docTypeName=\"CustomersOfTheNorthRegion\"><row><Name>Ann</Name></row></rows>");
            // A result with no rows must still get its own sheet, left empty, as the last
            // assertion of the first test expects.
            results.AppendChild("<rows show=\"false\" queryNum=\"3\" docTypeName=\"Orders\"/>");
            return form;
        }

        private static string[] Cells(IXLWorksheet sheet)
        {
            // Gives the used range's address first, then each used cell's text in row order; for
            // example, a header and two rows over two columns yield A1:B3 followed by six values.
            return new[] { sheet.RangeUsed().RangeAddress.ToString() }.Concat(sheet.CellsUsed().Select(c => c.GetString())).ToArray();
        }

        [Fact]
        public void ExportWithoutAWorkbookWritesANewOneWithASheetPerResult()
        {
            XmlFormHostItem form = FormWithResults();
            string output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ReportBuilderOutput");
            // The output folder may already hold files from other runs, so the new workbook is
            // found as the one file not listed here, and Single fails if the export wrote none or
            // several.
            string[] before = Directory.Exists(output) ? Directory.GetFiles(output) : new string[0];

            // An empty string from MessageBoxes means the export raised no message at all.
            Assert.Equal("", MessageBoxes(() => form.Click("btnExport", null)));

            string file = Directory.GetFiles(output).Except(before).Single();
            using (var book = new XLWorkbook(file))
            {
                Assert.Equal(new[] { "Orders-1", "CustomersOfTheNorthR-2", "Orders-3" }, book.Worksheets.Select(s => s.Name));
                Assert.Equal(new[] { "A1:B3", "Product", "Qty", "Fig", "5", "Pear", "3" }, Cells(book.Worksheet(1)));
                Assert.Equal(new[] { "A1:A2", "Name", "Ann" }, Cells(book.Worksheet(2)));
                Assert.Null(book.Worksheet(3).RangeUsed());
            }
            // The file is removed so the folder does not keep growing across runs.
            File.Delete(file);
        }

        [Fact]
        public void ExportUpdatesTheMappedSheetNamesTheBlockAndListsEachFailure()
        {
            XmlFormHostItem form = FormWithResults();
            string target = Workbook(book =>
            {
                // The old block B3:D6 is larger than the new data, so the expected used range
                // B3:C5 proves that the old cells outside the new block were cleared.
                book.AddWorksheet("Report").Range("B3:D6").Value = "old";
                book.AddWorksheet("Keep");
            });
            form.Set("", Location, target);
            form.Set("", Mapping + "/my:QueryName", "Orders-1");
            form.Set("", Mapping + "/my:SheetName", "Report");
            form.Set("", Mapping + "/my:TableName", "OrdersTable");
            XPathNavigator mapping = form.Node("", Mapping);
            // Inserting the mapping after itself adds a second mapping row, which then gets a
            // query name that matches no result.
            mapping.InsertAfter(mapping);
            form.Set("", Mapping + "[2]/my:QueryName", "Missing-9");

            string shown = MessageBoxes(() => form.Click("btnExport", null));

            Assert.StartsWith("Some errors occurred during export:", shown);
            Assert.Contains(Environment.NewLine + "Missing-9 : ", shown);
            // Only the failing mapping is listed, so a mapped result that succeeded must not
            // appear in the message.
            Assert.DoesNotContain("Orders-1", shown);
            using (var book = new XLWorkbook(target))
            {
                Assert.Equal(new[] { "B3:C5", "Product", "Qty", "Fig", "5", "Pear", "3" }, Cells(book.Worksheet("Report")));
                // The defined name from the mapping must cover exactly the block written, here two
                // columns by a header and two rows.
                Assert.Equal("$B$3:$C$5", book.DefinedName("OrdersTable").Ranges.Single().RangeAddress.ToString());
            }
        }

        [Fact]
        public void ExportWithoutMappingsUpdatesTheSheetsOfTheSameName()
        {
            XmlFormHostItem form = FormWithResults();
            // With no mappings a result is written to the sheet of the same name, and a result
            // with no such sheet is reported as a failure.
            string target = Workbook(book => book.AddWorksheet("Orders-1").Range("A1:C4").Value = "old");
            form.Set("", Location, target);

            string shown = MessageBoxes(() => form.Click("btnExport", null));

            Assert.Contains(Environment.NewLine + "CustomersOfTheNorthR-2 : ", shown);
            using (var book = new XLWorkbook(target))
                Assert.Equal(new[] { "A1:B3", "Product", "Qty", "Fig", "5", "Pear", "3" }, Cells(book.Worksheet("Orders-1")));
        }

        [Fact]
        public void ExportToAMissingWorkbookShowsTheError()
        {
            XmlFormHostItem form = FormWithResults();
            string missing = Path.Combine(NewFolder(), "missing.xlsx");
            // Setting a missing path can itself show a message, so it is caught here and
            // discarded; only the export's message is checked.
            MessageBoxes(() => form.Set("", Location, missing));

            string shown = MessageBoxes(() => form.Click("btnExport", null));

            Assert.StartsWith("An error occurred exporting the data. " + Environment.NewLine + "An error occurred updating an existing file:", shown);
            Assert.Contains("missing.xlsx", shown);
        }

        [Fact]
        public void WorkbookLocationFillsTheExportDropdownsFromThatWorkbook()
        {
            XmlFormHostItem form = Open();
            string first = Workbook(book =>
            {
                book.AddWorksheet("Report").DefinedNames.Add("Local", "Report!A1");
                book.AddWorksheet("Keep");
                book.DefinedNames.Add("AllData", "Report!A1:B2");
                // Secret is hidden, so it must be left out of the table list.
                book.DefinedNames.Add("Secret", "Keep!A1").Visible = false;
            });

            form.Set("", Location, first);
            Assert.Equal(new[] { "Report", "Keep" }, form.Values("FormLogic", "/FormLogic/Export/Sheets/Sheet"));
            // Local is a sheet-level name, so it is listed qualified by its sheet as Report!Local.
            Assert.Equal(new[] { "", "AllData", "Report", "Report!Local" }, form.Values("FormLogic", "/FormLogic/Export/Tables/Table/*"));

            // After a second workbook replaces the first, an empty location keeps that workbook's
            // sheet list but must clear the table list.
            form.Set("", Location, Workbook(book => book.AddWorksheet("Other")));
            form.Set("", Location, "");
            Assert.Equal(new[] { "Other" }, form.Values("FormLogic", "/FormLogic/Export/Sheets/Sheet"));
            Assert.Empty(form.Values("FormLogic", "/FormLogic/Export/Tables/Table"));

            string notAWorkbook = Path.Combine(NewFolder(), "notes.xlsx");
            File.WriteAllText(notAWorkbook, "notes");
            // The file has an .xlsx name but text content, so reading it must fail and a message
            // must be shown.
            Assert.NotEqual("", MessageBoxes(() => form.Set("", Location, notAWorkbook)));
        }
    }
}
