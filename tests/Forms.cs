// The tests' helpers: opening the form as the start does, reading and typing into its fields, and
// making workbooks, reading the text of the message boxes an action shows (under Xvfb), closing them.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml.XPath;
    using ClosedXML.Excel;
    using InfoPath_Form_Template;
    using Microsoft.Office.InfoPath;

    internal static class Forms
    {
        /// <summary>
        /// The first query's path in the main data source; tests append child paths to it, or [2]
        /// for the second query.
        /// </summary>
        public const string Query = "/my:ReportBuilder/my:Queries/my:Query";

        /// <summary>
        /// Loads the form from the FormCode assembly with the Template folder next to the test
        /// binaries; with no file the blank template opens.
        /// </summary>
        public static XmlFormHostItem Open(string formFile = null)
        {
            return XmlFormHostItem.Open(typeof(FormCode).Assembly, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Template"), formFile);
        }

        /// <summary>
        /// Resolves prefixes such as my: through the form's namespace manager and returns the first
        /// match; tests pass the empty name for the main data source.
        /// </summary>
        public static XPathNavigator Node(this XmlFormHostItem form, string dataSource, string xpath)
        {
            return form.DataSources[dataSource].CreateNavigator().SelectSingleNode(xpath, form.NamespaceManager);
        }

        public static string Get(this XmlFormHostItem form, string dataSource, string xpath)
        {
            // When the path matches nothing, Node gives null and this line throws, so Get and Set
            // need an existing node.
            return form.Node(dataSource, xpath).Value;
        }

        public static string[] Values(this XmlFormHostItem form, string dataSource, string xpath)
        {
            // Returns every match's value in document order, and an empty array when nothing
            // matches.
            return form.DataSources[dataSource].CreateNavigator().Select(xpath, form.NamespaceManager).Cast<XPathNavigator>().Select(n => n.Value).ToArray();
        }

        public static void Set(this XmlFormHostItem form, string dataSource, string xpath, string value)
        {
            form.Node(dataSource, xpath).SetValue(value);
        }

        public static string NewFolder()
        {
            // Creates a uniquely named folder under the temp path, so each test writes its files
            // apart from the others.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        public static string Workbook(Action<XLWorkbook> fill)
        {
            string file = Path.Combine(NewFolder(), "target.xlsx");
            using (var book = new XLWorkbook())
            {
                // The caller adds the worksheets before the file is saved and closed.
                fill(book);
                book.SaveAs(file);
            }
            return file;
        }

        /// <summary>
        /// Runs the action and returns the title and text of every message box it opened, joined
        /// with no separator.
        /// </summary>
        public static string MessageBoxes(Action action)
        {
            var text = new StringBuilder();
            // A Windows Forms timer ticks only while a message loop runs, so it fires while a
            // modal message box waits and can read and close that box.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The open forms are copied to a list first because closing a form removes it from
                // the collection being walked.
                foreach (Form box in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                {
                    // The box text is read by reflection from a non-public msgbox_text field; this
                    // line throws if the form class has no such field.
                    text.Append(box.Text + box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                // Stopping in finally keeps the timer from closing windows after the action, even
                // when the action throws.
                timer.Stop();
            }
            return text.ToString();
        }
    }
}
