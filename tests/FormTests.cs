// The form-side jobs: open, rules commands, context change, save, the URL trigger, the query
// rebuild trigger and the tree picker.
namespace Tests
{
    using System.IO;
    using System.Xml;
    using InfoPath_Form_Template;
    using Microsoft.Office.InfoPath;
    using Xunit;
    using static Forms;

    public class FormTests
    {
        /// <summary>
        /// The picker's answer arrives here as pipe-separated fields, for example
        /// "o:Order/o:Line/o:Qty|element|btnPickReturnField|control|schema": the chosen path, then
        /// the node kind, the button that opened the picker, then "control" and the tree it came
        /// from. Writing it makes the form store the path and then clear this node.
        /// </summary>
        private const string TreeState = "/FormLogic/TaskPane/TreeStateNode";
        /// <summary>
        /// The picker writes a rejection message here instead of storing a path the form cannot
        /// accept.
        /// </summary>
        private const string Warning = "/FormLogic/TaskPane/TreeStateWarning";

        /// <summary>
        /// Opens a blank form, sets the document type name in the main data source (passed as the
        /// empty name), and saves it into a fresh temp folder, so a test can reopen a form from a
        /// real file.
        /// </summary>
        private static string SavedForm(string documentType)
        {
            XmlFormHostItem blank = Open();
            blank.Set("", Query + "/my:DocumentType/my:DocumentTypeName", documentType);
            string file = Path.Combine(NewFolder(), "form.xml");
            blank.Save(file);
            return file;
        }

        /// <summary>
        /// Writing Command makes the form code evaluate it as XPath against the current rules
        /// context, and the answer is read back from Result straight after, so the evaluation must
        /// finish during the Set call.
        /// </summary>
        private static string RunCommand(XmlFormHostItem form, string command)
        {
            form.Set("QdabraRules", "/QdabraRules/Command", command);
            return form.Get("QdabraRules", "/QdabraRules/Result");
        }

        /// <summary>
        /// The command is a relative path, so it only resolves to "Orders" if the rules context
        /// starts at the my:ReportBuilder root when a saved form is opened.
        /// </summary>
        [Fact]
        public void OpeningAFormRunsRulesCommandsFromItsRoot()
        {
            XmlFormHostItem form = Open(SavedForm("Orders"));

            Assert.Equal("Orders", RunCommand(form, "my:Queries/my:Query/my:DocumentType/my:DocumentTypeName"));
        }

        [Fact]
        public void OnlyAContextNodeChangeMovesTheRulesContext()
        {
            XmlFormHostItem form = Open();

            // A context event with any other reason, here "Undo", leaves the context at the root,
            // so local-name() still gives ReportBuilder.
            form.SetContext(Query + "/my:Results", "Undo");
            Assert.Equal("ReportBuilder", RunCommand(form, "local-name()"));
            form.SetContext(Query + "/my:Results", "ContextNode");
            Assert.Equal("Results", RunCommand(form, "local-name()"));
        }

        [Fact]
        public void SaveWritesTheFormsFile()
        {
            string file = SavedForm("Orders");
            XmlFormHostItem form = Open(file);

            form.Set("", Query + "/my:DocumentType/my:DocumentTypeName", "Invoices");
            // Passing null saves back to the file the form was opened from, which is why a fresh
            // Open of the same path sees "Invoices".
            form.Save(null);

            Assert.Equal("Invoices", Open(file).Get("", Query + "/my:DocumentType/my:DocumentTypeName"));
        }

        [Fact]
        public void UrlTriggerPointsEveryConnectionAtTheServerUnlessTheValueIsInvalid()
        {
            // Every data connection named here must follow the trigger.
            XmlFormHostItem form = Open();
            string[] names = { "GetMyInfo", "GetMyDomains", "GetDocumentTypesInDomain", "QueryDocumentsNodeSet", "GetSampleDataXml" };

            form.Set("FormLogic", "/FormLogic/Triggers/SetWebServiceUrls/@url", "http://127.0.0.1:8085/service");
            form.Set("FormLogic", "/FormLogic/Triggers/SetWebServiceUrls/@url", "");
            form.Set("FormLogic", "/FormLogic/Triggers/SetWebServiceUrls/@url", "relative/path");

            foreach (string name in names)
                Assert.Equal("http://127.0.0.1:8085/service/" + name, ((WebServiceConnection)form.DataConnections[name]).ServiceUrl.ToString());
        }

        [Fact]
        public void LogicalOpChangeFiresGenerateQueryOnceEvenWhenARuleChangesItAgain()
        {
            XmlFormHostItem form = Open();
            int fired = 0;
            // The FormLogic source is reached as an XmlDocument so node events can be hooked
            // directly, standing in for a form rule that reacts to the GenerateQuery trigger.
            var formLogic = (XmlDocument)((IHasXmlNode)form.DataSources["FormLogic"].CreateNavigator()).GetNode();
            XmlNodeChangedEventHandler rule = (sender, e) =>
            {
                // Each insert or change whose parent is GenerateQuery counts as one firing; the
                // handler then sets LogicalOp again, at most twice, so a count of 1 proves that a
                // change made while the trigger is firing does not fire it again.
                if (e.NewParent.Name == "GenerateQuery" && ++fired < 3)
                    form.Set("", Query + "/my:Filter/my:LogicalOp", "and");
            };
            formLogic.NodeInserted += rule;
            formLogic.NodeChanged += rule;

            form.Set("", Query + "/my:Filter/my:LogicalOp", "or");

            Assert.Equal(1, fired);
            // The trigger node is left holding "go" after the single firing.
            Assert.Equal("go", form.Get("FormLogic", "/FormLogic/Triggers/GenerateQuery"));
        }

        [Fact]
        public void PickButtonsOpenThePickerOnlyWhenTheSchemaDescriptionIsLoaded()
        {
            XmlFormHostItem form = Open();
            // Each row pairs a button with the node under the query it is clicked in; the base
            // path button is clicked on the query node itself.
            var rows = new[]
            {
                new[] { "btnPickNode", "/my:Filter/my:Condition" }, new[] { "btnPickSortNode", "/my:Sort" },
                new[] { "btnPickReturnField", "/my:Columns/my:ReturnField" }, new[] { "btnPickNode2", "/my:Filter/my:Condition" },
                new[] { "btnPickField3", "/my:Filter/my:Condition" }, new[] { "btnPickBasePath", "" }
            };

            // Before XsnSchemaDescription has a value, no click sets the Initialize flag or shows
            // the task pane.
            foreach (string[] row in rows)
                form.Click(row[0], Query + row[1]);
            Assert.Equal("", form.Get("FormLogic", "/FormLogic/TaskPane/PollingFlags/Initialize"));
            Assert.False(form.TaskPanes[0].Visible);

            form.Set("FormLogic", "/FormLogic/TaskPane/XsnSchemaDescription", "schema");
            foreach (string[] row in rows)
            {
                // The flag is cleared and the pane hidden before each click, so each assertion
                // reflects only that button's click.
                form.Set("FormLogic", "/FormLogic/TaskPane/PollingFlags/Initialize", "");
                form.TaskPanes[0].Visible = false;
                form.Click(row[0], Query + row[1]);
                // A loaded description makes every button ask for a schema tree: Initialize
                // becomes "true", the type is "Schema", refType records the clicked button, and
                // the pane is shown.
                Assert.Equal("true", form.Get("FormLogic", "/FormLogic/TaskPane/PollingFlags/Initialize"));
                Assert.Equal("Schema", form.Get("FormLogic", "/FormLogic/TaskPane/PollingFlags/Initialize_type"));
                Assert.Equal(row[0], form.Get("FormLogic", "/FormLogic/TaskPane/PollingFlags/Initialize_refType"));
                Assert.True(form.TaskPanes[0].Visible);
            }

            // Navigating the task pane to a page must also show it, even when it was hidden.
            form.TaskPanes[0].Visible = false;
            ((FormCode)form).NavigateTaskPane("tree.htm");
            Assert.Equal("tree.htm", ((HtmlTaskPane)form.TaskPanes[0]).Url);
            Assert.True(form.TaskPanes[0].Visible);
        }

        /// <summary>
        /// Sets the base path to "schema/o:Order/o:Line", loads a schema description and clicks the
        /// button, leaving the form waiting for an answer in TreeState.
        /// </summary>
        private static XmlFormHostItem Picking(string button, string row)
        {
            XmlFormHostItem form = Open();
            form.Set("", Query + "/my:Columns/@my:basePath", "schema/o:Order/o:Line");
            form.Set("FormLogic", "/FormLogic/TaskPane/XsnSchemaDescription", "schema");
            form.Click(button, Query + row);
            return form;
        }

        [Fact]
        public void PickerAnswerIsStoredRelativeToTheBasePathOrWithoutTheTokenPrefix()
        {
            XmlFormHostItem form = Picking("btnPickReturnField", "/my:Columns/my:ReturnField");
            // The answer lies under the base path once its "schema/" start is dropped, so only the
            // rest, "o:Qty", is stored; afterwards TreeState is emptied and the pane closes.
            form.Set("FormLogic", TreeState, "o:Order/o:Line/o:Qty|element|btnPickReturnField|control|schema");

            Assert.Equal("o:Qty", form.Get("", Query + "/my:Columns/my:ReturnField/my:Column"));
            Assert.Equal("", form.Get("FormLogic", TreeState));
            Assert.False(form.TaskPanes[0].Visible);

            form = Picking("btnPickNode", "/my:Filter/my:Condition");
            // A mapping token from the folder tree is stored without its
            // "DBXL::DBXLMappingTokens/" prefix, so only "UserName" is kept.
            form.Set("FormLogic", TreeState, "DBXL::DBXLMappingTokens/UserName|element|btnPickNode|control|folderTree");

            Assert.Equal("UserName", form.Get("", Query + "/my:Filter/my:Condition/my:Column"));
        }

        [Fact]
        public void PickerWarnsOfATokenBasePathAndOfANodeOutsideTheBasePath()
        {
            XmlFormHostItem form = Picking("btnPickBasePath", "");
            // A token cannot become a base path, so a warning is written and the earlier base path
            // is kept.
            form.Set("FormLogic", TreeState, "DBXL::DBXLMappingTokens/UserName|element|btnPickBasePath|control|folderTree");

            Assert.StartsWith("DBXL Mapping Tokens cannot be used for a base path.", form.Get("FormLogic", Warning));
            Assert.Equal("schema/o:Order/o:Line", form.Get("", Query + "/my:Columns/@my:basePath"));

            form = Picking("btnPickReturnField", "/my:Columns/my:ReturnField");
            // "o:Customer/o:Name" does not lie under o:Order/o:Line, so the answer is refused with
            // a warning and the column stays empty.
            form.Set("FormLogic", TreeState, "o:Customer/o:Name|element|btnPickReturnField|control|schema");

            Assert.StartsWith("The selected node does not appear to be a child of the base path node.", form.Get("FormLogic", Warning));
            Assert.Equal("", form.Get("", Query + "/my:Columns/my:ReturnField/my:Column"));
        }

        [Fact]
        public void GeneralTabClosesTheTaskPane()
        {
            // Picking leaves the task pane open, so the click below has something to close.
            XmlFormHostItem form = Picking("btnPickNode", "/my:Filter/my:Condition");

            form.Click("tabGeneral", null);

            Assert.False(form.TaskPanes[0].Visible);
        }
    }
}
