// The query jobs, against the document-query service replacement on a free loopback port.
namespace Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Xml.XPath;
    using ClosedXML.Excel;
    using Microsoft.Office.InfoPath;
    using Xunit;
    using static Forms;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own documents folder and
    /// service, closed again in Dispose.
    /// </summary>
    public sealed class QueryTests : IDisposable
    {
        /// <summary>
        /// {0} is filled by string.Format with the lowest quantity to exclude, since the filter
        /// keeps lines with o:Qty above it; "&amp;gt;" is the escaped "&gt;" and the rows come
        /// sorted by product.
        /// </summary>
        private const string OrdersQuery = "<Query docType=\"Orders\" basePath=\"/o:Order/o:Line\" xmlns:o=\"urn:orders\">"
            + "<Column name=\"Product\">o:Product</Column><Filter>o:Qty &gt; {0}</Filter><Sort>o:Product</Sort></Query>";
        private readonly HttpListener service;
        private readonly string url;

        public QueryTests()
        {
            string documents = NewFolder();
            Directory.CreateDirectory(Path.Combine(documents, "Orders"));
            // Two stored Orders documents hold three lines: Pear with 3 and Apple with 1 in the
            // first, Fig with 5 in the second.
            File.WriteAllText(Path.Combine(documents, "Orders", "1.xml"), "<o:Order xmlns:o=\"urn:orders\"><o:Line><o:Product>Pear</o:Product><o:Qty>3</o:Qty></o:Line>"
                + "<o:Line><o:Product>Apple</o:Product><o:Qty>1</o:Qty></o:Line></o:Order>");
            File.WriteAllText(Path.Combine(documents, "Orders", "2.xml"), "<o:Order xmlns:o=\"urn:orders\"><o:Line><o:Product>Fig</o:Product><o:Qty>5</o:Qty></o:Line></o:Order>");
            url = "http://127.0.0.1:" + FreePort() + "/service/";
            // The service is started on the chosen port and serves the documents from this folder.
            service = DocumentService.Program.Start(url, documents);
        }

        public void Dispose()
        {
            service.Close();
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused loopback port, which is
        /// released again so the service can take it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Points the connections at the given service, sets the document type to Orders and puts
        /// the query XML in place.
        /// </summary>
        private static XmlFormHostItem FormWithQuery(string serviceUrl, string queryXml)
        {
            XmlFormHostItem form = Open();
            form.Set("FormLogic", "/FormLogic/Triggers/SetWebServiceUrls/@url", serviceUrl);
            form.Set("", Query + "/my:DocumentType/my:DocumentTypeName", "Orders");
            form.Set("", Query + "/my:Results/my:QueryXml", queryXml);
            return form;
        }

        [Fact]
        public void PerformQueryPutsTheRowsIntoFreshResultsAndShowsThem()
        {
            // With a threshold of 1 only Pear (3) and Fig (5) pass, and sorting gives Fig, Pear.
            XmlFormHostItem form = FormWithQuery(url, string.Format(OrdersQuery, 1));

            form.Click("buttonPerformQuery", Query);
            // The second run gives the same two rows, not four, so a run replaces the earlier
            // results instead of adding to them.
            form.Click("buttonPerformQuery", Query);

            Assert.Equal(new[] { "Fig", "Pear" }, form.Values("QueryResults", "/Results/rows/row/Product"));
            Assert.Equal(new[] { "false", "1", "Orders" }, form.Values("QueryResults", "/Results/rows/@*"));
            Assert.Equal("view_ShowResults", form.ViewInfos.CurrentView);
        }

        [Fact]
        public void AnEmptyQueryRunsNothingAndAServerThatIsDownAddsNoRows()
        {
            // A port freed just now with nothing listening stands for a server that is down.
            string down = "http://127.0.0.1:" + FreePort() + "/";
            XmlFormHostItem form = FormWithQuery(down, "");

            // An empty query sends nothing, yet the results view is still shown.
            form.Click("buttonPerformQuery", Query);
            Assert.Equal("view_ShowResults", form.ViewInfos.CurrentView);

            form.Set("", Query + "/my:Results/my:QueryXml", string.Format(OrdersQuery, 1));
            // The failed request surfaces as a WebException from the click, and no results are
            // written.
            Assert.Throws<WebException>(() => form.Click("buttonPerformQuery", Query));
            Assert.Empty(form.Values("QueryResults", "/Results/*"));
        }

        [Fact]
        public void QueryAllRunsEveryQueryOnceAndRefreshesTheExportDropdowns()
        {
            // Threshold 0 keeps all three lines, Apple, Fig and Pear; the copy inserted after the
            // first query gets threshold 2, which keeps Fig and Pear.
            XmlFormHostItem form = FormWithQuery(url, string.Format(OrdersQuery, 0));
            XPathNavigator first = form.Node("", Query);
            // InsertAfter puts a copy of the first query right after it, so the form holds two
            // queries.
            first.InsertAfter(first);
            form.Set("", Query + "[2]/my:Results/my:QueryXml", string.Format(OrdersQuery, 2));
            string workbook = Workbook(book => book.AddWorksheet("Report"));
            form.Set("", "/my:ReportBuilder/my:Export/my:WorkbookLocation", workbook);
            using (var book = new XLWorkbook(workbook))
            {
                // The sheet is added after the workbook location was set, so seeing it in the list
                // means the sheets are read from the file when queries run.
                book.AddWorksheet("Later");
                book.Save();
            }

            form.Click("tabQueryAll", null);
            // Two runs still give five rows and one queryNum per query, so the results are
            // replaced each time.
            form.Click("tabQueryAll", null);

            Assert.Equal(new[] { "Apple", "Fig", "Pear", "Fig", "Pear" }, form.Values("QueryResults", "/Results/rows/row/Product"));
            Assert.Equal(new[] { "1", "2" }, form.Values("QueryResults", "/Results/rows/@queryNum"));
            Assert.Equal("view_ShowResults", form.ViewInfos.CurrentView);
            Assert.Equal(new[] { "Report", "Later" }, form.Values("FormLogic", "/FormLogic/Export/Sheets/Sheet"));
        }
    }
}
