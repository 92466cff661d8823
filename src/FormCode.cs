/*
 * Runs behind an InfoPath report builder form. It sends each query's XML to a web service
 * connection, collects the returned rows under the QueryResults data source, and exports them to
 * Excel, either as a new timestamped workbook or by overwriting ranges in an existing workbook.
 * InternalStartup wires form, XML and button events to the handlers, and it relies on OnStartup
 * having fetched the host EventManager first. A schema tree picker in the task pane is driven
 * through FormLogic nodes: a pick button stores its target node in m_currentFillNode, and the
 * TreeStateNode change handler writes the chosen path back into that node.
 */
namespace InfoPath_Form_Template {
    using System.Xml.XPath;
    using Microsoft.Office.InfoPath;
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Data;
    using System.Linq;
    using Microsoft.Office.Interop.Excel;
    using System.IO;

    [Microsoft.VisualStudio.Tools.Applications.Contract.EntryPointAttribute(0)]
    public sealed class FormCode : XmlFormHostItem
    {
        #region Members
        /// <summary>
        /// Used both as the name of the secondary data source holding the query request and
        /// response and as the name of the web service connection that fills it.
        /// </summary>
        private const string QueryXmlDsName = "QueryDocumentsNodeSet";
        private bool m_rebuildingQuery = false;
        /// <summary>
        /// Connections whose service URL is rebased when the SetWebServiceUrls url attribute
        /// changes; a name that is not a web service connection is skipped there.
        /// </summary>
        private string[] DbxlDataConnections = new string[] {
      "GetMyInfo",
      "GetMyDomains",
      "GetDocumentTypesInDomain",
      "QueryDocumentsNodeSet",
      "GetSampleDataXml"
    };
        private string workbookLevel = "Workbook";
        /// <summary>
        /// Cloned navigator on the form node that will receive the path picked in the task pane
        /// tree. It is null until a pick button first opens the tree, and the tree change handler
        /// does nothing while it is null.
        /// </summary>
        private XPathNavigator m_currentFillNode;
        /// <summary>
        /// Per-export errors keyed by sheet or query name. ExtractToExcel creates it anew on every
        /// export, and UpdateExistingFile fills it.
        /// </summary>
        Dictionary<string, string> sheetErrorDict;
        #endregion
        #region Internal Startup

        /// <summary>
        /// Called by FinishInitialization after OnStartup has set EventManager; before that,
        /// EventManager is still null and registering handlers would throw.
        /// </summary>
        public void InternalStartup()
        {
            EventManager.FormEvents.Loading += new LoadingEventHandler(FormEvents_Loading);
            // The second argument of XmlEvents names the secondary data source whose XPath is
            // watched, here the Command node of its own named source.
            EventManager.XmlEvents["/QdabraRules/Command", "QdabraRules"].Changed += new XmlChangedEventHandler(this.QdabraRules__Command_Changed);
            EventManager.FormEvents.ContextChanged += new ContextChangedEventHandler(FormEvents_ContextChanged);
            EventManager.FormEvents.Save += new SaveEventHandler(FormEvents_Save);
            EventManager.XmlEvents["/FormLogic/Triggers/SetWebServiceUrls/@url", "FormLogic"].Changed += new XmlChangedEventHandler(this.FormLogic__url_attr_Changed);
            ((ButtonEvent)(EventManager.ControlEvents["buttonPerformQuery"])).Clicked += new ClickedEventHandler(buttonPerformQuery_Clicked);
            // Without a data source argument the XPath refers to the main data source, so this
            // fires for a LogicalOp change in the Filter of any Query.
            EventManager.XmlEvents["/my:ReportBuilder/my:Queries/my:Query/my:Filter/my:LogicalOp"].Changed += new XmlChangedEventHandler(this.Filter_LogicalOp_Changed);
            ((ButtonEvent)(EventManager.ControlEvents["btnDebug"])).Clicked += new ClickedEventHandler(btnDebug_Clicked);
            ((ButtonEvent)(EventManager.ControlEvents["btnPickNode"])).Clicked += new ClickedEventHandler(btnPickNode_Clicked);
            EventManager.XmlEvents["/FormLogic/TaskPane/TreeStateNode", "FormLogic"].Changed += new XmlChangedEventHandler(this.FormLogic__TreeStateNode_Changed);
            ((ButtonEvent)(EventManager.ControlEvents["btnPickSortNode"])).Clicked += new ClickedEventHandler(btnPickSortNode_Clicked);
            ((ButtonEvent)(EventManager.ControlEvents["btnPickBasePath"])).Clicked += new ClickedEventHandler(btnPickBasePath_Clicked);
            ((ButtonEvent)(EventManager.ControlEvents["btnPickReturnField"])).Clicked += new ClickedEventHandler(btnPickReturnField_Clicked);
            ((ButtonEvent)(EventManager.ControlEvents["btnPickNode2"])).Clicked += new ClickedEventHandler(btnPickNode2_Clicked);
            ((ButtonEvent)(EventManager.ControlEvents["btnPickField3"])).Clicked += new ClickedEventHandler(btnPickField3_Clicked);
            ((ButtonEvent)(EventManager.ControlEvents["btnExport"])).Clicked += new ClickedEventHandler(btnExport_Clicked);
            ((ButtonEvent)(EventManager.ControlEvents["tabGeneral"])).Clicked += new ClickedEventHandler(tabGeneral_Clicked);
            ((ButtonEvent)(EventManager.ControlEvents["tabQueryAll"])).Clicked += new ClickedEventHandler(tabQueryAll_Clicked);
            // A new workbook location refreshes the sheet and table dropdowns from that workbook.
            EventManager.XmlEvents["/my:ReportBuilder/my:Export/my:WorkbookLocation"].Changed += new XmlChangedEventHandler(WorkbookLocation_Changed);
        }

        #endregion
        #region Form Events

        public void QdabraRules__Command_Changed(object sender, XmlEventArgs e)
        {
            Qdabra.Tools.RulesLibrary.qRulesMain.ExecuteCommand(this, this.Application, e);
        }

        public void FormEvents_Loading(object sender, LoadingEventArgs e)
        {
            Qdabra.Tools.RulesLibrary.qRulesMain.FormLoad(this, this.Application, e);
        }

        public void FormEvents_ContextChanged(object sender, ContextChangedEventArgs e)
        {
            // Other change types are ignored, so only a move of the context node reaches the rules
            // library.
            if (e.ChangeType == "ContextNode")
            {
                Qdabra.Tools.RulesLibrary.qRulesMain.ContextChanged(this, this.Application, e);
            }
        }

        #endregion

        #region properties

        /// <summary>
        /// Each access returns a fresh navigator at the root of the query data source, so callers
        /// never share a position.
        /// </summary>
        private XPathNavigator QueryXmlDom
        {
            get { return this.DataSources[QueryXmlDsName].CreateNavigator(); }
        }

        private XPathNavigator FormLogicDom
        {
            get { return this.DataSources["FormLogic"].CreateNavigator(); }
        }

        #endregion

        #region form-load/-save code

        public void FormEvents_Save(object sender, SaveEventArgs e)
        {
            Qdabra.Tools.RulesLibrary.qRulesMain.FormSave(this, this.Application, e);
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// For example, "x/svc" becomes "x/svc/", while "x/svc/" is returned unchanged.
        /// </summary>
        private static string EnsureSlash(string url)
        {
            return url.EndsWith("/") ? url : url + "/";
        }

        #endregion

        #region Event Handlers

        public void FormLogic__url_attr_Changed(object sender, XmlEventArgs e)
        {
            RedirectDbxlUrls(e);
        }
        #endregion

        #region ReportBuilder Code

        /// <summary>
        /// Rebases each listed connection onto the new URL and keeps the connection's last path
        /// segment. With a new value ending in ".../svc" and a connection at ".../old/Query.asmx",
        /// EnsureSlash gives ".../svc/" and the result is ".../svc/Query.asmx". Without the
        /// trailing slash, relative resolution would replace "svc" instead of appending to it.
        /// </summary>
        private void RedirectDbxlUrls(XmlEventArgs e)
        {
            Uri uri;
            // A value that cannot be parsed as an absolute URI leaves every connection unchanged.
            try
            {
                uri = new Uri(EnsureSlash(e.NewValue));
            } catch
            {
                // invalid value--don't redirect
                return;
            }
            foreach (string name in DbxlDataConnections)
            {
                WebServiceConnection conn = DataConnections[name] as WebServiceConnection;
                if (conn != null)
                {
                    conn.ServiceUrl = new Uri(uri, conn.ServiceUrl.Segments[conn.ServiceUrl.Segments.Length - 1]);
                }
            }
        }

        /// <summary>
        /// Earlier results are cleared first, so the results view shows this one query's rows.
        /// </summary>
        public void buttonPerformQuery_Clicked(object sender, ClickedEventArgs e)
        {
            ClearResultDom();
            PerformQuery(e.Source);
            ShowQueryResults();
        }

        /// <summary>
        /// Sends the query XML from the Results/QueryXml field under queryNode to the web service,
        /// then appends the returned rows to QueryResults, tagged with the query's position. A
        /// blank query text returns before any call, so nothing is appended for that query.
        /// </summary>
        private void PerformQuery(XPathNavigator queryNode)
        {
            string queryText = queryNode.SelectSingleNode("my:Results/my:QueryXml", this.NamespaceManager).Value;
            if (queryText.Trim().Length == 0)
            {
                return;
            }

            XPathNavigator queryNodeNav = this.QueryXmlDom.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:QueryDocumentsNodeSet/tns:query", this.NamespaceManager);
            // The request field must hold the query text before Execute, because the connection
            // sends the queryFields of the query data source.
            queryNodeNav.SetValue(queryText);

            WebServiceConnection conn = (WebServiceConnection)(this.DataConnections[QueryXmlDsName]);
            conn.Timeout = 120; // in seconds
            conn.Execute();


            // One-based position among sibling Query nodes. For the third Query, two preceding
            // siblings plus one gives 3, which matches the positional predicate used in
            // AppendQueryResult.
            int queryNum = Convert.ToInt32(queryNode.Evaluate("count(preceding-sibling::my:Query)+1", this.NamespaceManager));
            AppendQueryResult(queryNum);
        }

        /// <summary>
        /// Copies the rows element of the latest web service response into QueryResults and tags
        /// the copy. A response without a rows element appends nothing.
        /// </summary>
        private void AppendQueryResult(int queryNum)
        {
            XPathNavigator rowsNav = this.QueryXmlDom.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:QueryDocumentsNodeSetResponse/tns:result/rows", this.NamespaceManager);
            if (rowsNav != null)
            {
                this.QueryResultsStorageNode.AppendChild(rowsNav);
                // The element just appended is the last rows child, so the attributes land on this
                // query's copy alone.
                var xnav = this.QueryResultsStorageNode.SelectSingleNode("rows[last()]");
                xnav.CreateAttribute(null, "show", null, "false");
                xnav.CreateAttribute(null, "queryNum", null, queryNum.ToString());
                // GenerateSheetName later reads docTypeName and queryNum to name the export sheet.
                // Here queryNum selects the Query by position, for example my:Query[3].
                xnav.CreateAttribute(null, "docTypeName", null, this.MainDataSource.CreateNavigator().SelectSingleNode("/my:ReportBuilder/my:Queries/my:Query[" + queryNum.ToString() + "]/my:DocumentType/my:DocumentTypeName", this.NamespaceManager).Value);
            }
        }

        private void ShowQueryResults()
        {
            this.ViewInfos.SwitchView("view_ShowResults");
        }

        /// <summary>
        /// Clone gives each caller its own navigator, so ClearResultDom can move it without
        /// disturbing anyone else.
        /// </summary>
        private XPathNavigator QueryResultsStorageNode
        {
            get
            {
                return this.DataSources["QueryResults"].CreateNavigator().SelectSingleNode("/Results").Clone();
            }
        }

        /// <summary>
        /// DeleteSelf leaves the navigator on the parent, so the loop keeps removing the first
        /// child until Results has no children left.
        /// </summary>
        private void ClearResultDom()
        {
            XPathNavigator node = this.QueryResultsStorageNode;
            while (node.MoveToFirstChild())
                node.DeleteSelf();
        }

        /// <summary>
        /// Runs every Query in document order after a single clear, so the result sets accumulate
        /// in QueryResults. It then refreshes the export dropdowns from the chosen workbook, if one
        /// is set.
        /// </summary>
        public void tabQueryAll_Clicked(object sender, ClickedEventArgs e)
        {
            ClearResultDom();
            foreach (XPathNavigator QueryNode in this.MainDataSource.CreateNavigator().Select("/my:ReportBuilder/my:Queries/my:Query", this.NamespaceManager))
            {
                PerformQuery(QueryNode);
            }

            ShowQueryResults();
            PopulateExportDropdowns();

        }

        public void tabGeneral_Clicked(object sender, ClickedEventArgs e)
        {
            this.CloseTaskPane();
        }
        #endregion

        #region Query Builder Code

        /// <summary>
        /// Tries to rebuild the query XML only if it's not already in the middle of being rebuilt
        /// </summary>
        private void AttemptRebuildQuery()
        {
            // If setting the GenerateQuery trigger causes another LogicalOp change before SetValue
            // returns, the flag makes that nested call return without setting the trigger again.
            if (!m_rebuildingQuery)
            {
                m_rebuildingQuery = true;
                try
                {
                    FormLogicDom.SelectSingleNode("/FormLogic/Triggers/GenerateQuery").SetValue("go");
                }
                finally
                {
                    // Resetting in finally means a failing SetValue does not block later rebuilds
                    // for the rest of the session.
                    m_rebuildingQuery = false;
                }
            }
        }



        public void Filter_LogicalOp_Changed(object sender, XmlEventArgs e)
        {
            AttemptRebuildQuery();
        }

        #endregion

        #region Misc Code
        public void btnDebug_Clicked(object sender, ClickedEventArgs e)
        {
        }

        /// <summary>
        /// Appends a predicate so that only the node under the Language whose lcid equals the
        /// Localization's selectedLanguage matches. Returns an empty string when nothing matches.
        /// </summary>
        public string GetLocalizedString(string xpath)
        {
            return GetNodeValue(
              this.DataSources["Localization"].CreateNavigator(),
              xpath + "[ancestor::Language/@lcid = ancestor::Localization/@selectedLanguage]"
            );
        }

        private XPathNodeIterator GetNodes(XPathNavigator dom, String xpath)
        {
            return dom.Select(xpath, NamespaceManager);
        }

        private XPathNavigator GetNode(XPathNavigator dom, String xpath)
        {
            return dom.SelectSingleNode(xpath, NamespaceManager);
        }

        /// <summary>
        /// A missing node yields String.Empty rather than null, so callers can test the result with
        /// IsNullOrEmpty.
        /// </summary>
        public String GetNodeValue(XPathNavigator dom, String xpath)
        {
            XPathNavigator node = GetNode(dom, xpath);
            return node == null ? String.Empty : node.Value;
        }

        /// <summary>
        /// Does nothing when the XPath matches no node.
        /// </summary>
        private void SetNodeValue(XPathNavigator sourceNode, String xpath, String value)
        {
            var node = GetNode(sourceNode, xpath);
            if (node != null)
                node.SetValue(value);
        }

        /// <summary>
        /// Opens the schema tree only when FormLogic's XsnSchemaDescription has content; otherwise
        /// the click has no effect and m_currentFillNode keeps its previous target. The control id
        /// travels as the refType flag.
        /// </summary>
        private void ShowTree(XPathNavigator targetNode, string controlId)
        {
            if (!GetNode(FormLogicDom, "/FormLogic/TaskPane/XsnSchemaDescription").InnerXml.Equals(String.Empty))
            {
                ShowTree("Schema", controlId);

                // Cloned so the stored position stays on the target even if the caller's navigator
                // moves later.
                m_currentFillNode = targetNode.Clone();
            }
        }

        private void ShowTree(String type)
        {
            ShowTree(type, "");
        }

        /// <summary>
        /// Writes the type, refType and Initialize flags into FormLogic's PollingFlags and clears
        /// any earlier tree warning before showing the pane. Any exception is shown as a localized
        /// failure message instead of propagating.
        /// </summary>
        private void ShowTree(String type, String refType)
        {
            try
            {
                SetNodeValue(FormLogicDom, "/FormLogic/TaskPane/PollingFlags/Initialize_type", type);
                SetNodeValue(FormLogicDom, "/FormLogic/TaskPane/PollingFlags/Initialize_refType", refType);
                SetNodeValue(FormLogicDom, "/FormLogic/TaskPane/PollingFlags/Initialize", "true");
                SetNodeValue(FormLogicDom, "/FormLogic/TaskPane/TreeStateWarning", "");
                OpenTaskPane();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    GetLocalizedString("/Localization/Language/Code/Messages/FailedToUpdateTaskPane")
                    + ex.Message,
                    GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Hand

                );
            }
        }

        public void NavigateTaskPane(String HtmlFile)
        {
            // The cast throws if the first task pane is not an HTML task pane.
            HtmlTaskPane taskPane = (HtmlTaskPane)this.TaskPanes[0];
            taskPane.Navigate(HtmlFile);
            taskPane.Visible = true;
        }

        public void OpenTaskPane()
        {
            this.TaskPanes[0].Visible = true;
        }

        public void CloseTaskPane()
        {
            this.TaskPanes[0].Visible = false;
        }

        /// <summary>
        /// Completes a tree pick. It parses the pipe-separated selection, checks it against the
        /// calling button, writes the resulting path into m_currentFillNode, closes the pane and
        /// clears TreeStateNode.
        /// </summary>
        public void FormLogic__TreeStateNode_Changed(object sender, XmlEventArgs e)
        {
            SetNodeValue(FormLogicDom, "/FormLogic/TaskPane/TreeStateWarning", "");

            // The warning is cleared before this check. Clearing TreeStateNode at the end of this
            // handler fires it again with an empty value, and that call stops here.
            if (m_currentFillNode == null || e.NewValue == "") return;

            // We expect the TreeStateNode change to contain the path of the change node
            // and the type of node (element or attribute). Additionally, it contains the
            // node path and type of the calling control element.
            // e.g. "NwindNS:CustomerID|attribute|btnPickNode2|control|schema"

            string[] args = e.NewValue.Split('|');
            // Only fields 0 (picked path), 2 (calling control) and 4 (tree type) are read; fields
            // 1 and 3 are ignored.
            string targetValue = args[0];
            string refType = args[4];
            // A "folderTree" pick is used as it is. Otherwise the tree type becomes the first
            // step, so "ns:Orders" from a "schema" tree gives "schema/ns:Orders".
            string controlPath = refType.Equals("folderTree") ? targetValue : refType + "/" + targetValue;
            string callingControlName = args[2];

            // get basepath
            string qNum = this.MainDataSource.CreateNavigator().SelectSingleNode("/my:ReportBuilder/my:Queries/@my:currentQuery", this.NamespaceManager).Value;
            // currentQuery is used as a one-based index into the Query list to read the base path
            // that return fields are made relative to.
            string basePath = this.MainDataSource.CreateNavigator().SelectSingleNode("/my:ReportBuilder/my:Queries/my:Query[" + qNum + "]/my:Columns/@my:basePath", this.NamespaceManager).Value;

            //check if dbxl mapping token
            if (callingControlName.Equals("btnPickBasePath") && targetValue.Contains("DBXL::"))
            {
                SetNodeValue(FormLogicDom, "/FormLogic/TaskPane/TreeStateWarning", "DBXL Mapping Tokens cannot be used for a base path. Please select a group from the document type schema instead.");
                return;
            }
            // Applies only to a non-token pick while a base path is set; with an empty base path
            // the full path is kept.
            if (callingControlName.Equals("btnPickReturnField") && !targetValue.Contains("DBXL::") && !string.IsNullOrEmpty(basePath))
            {
                // The node must be basePath itself or lie below it.
                if (!(controlPath + "/").StartsWith(basePath + "/"))
                {
                    SetNodeValue(FormLogicDom, "/FormLogic/TaskPane/TreeStateWarning", "The selected node does not appear to be a child of the base path node. Please enter the XPath by hand or select a child node of the base path.");
                    return;
                }
                // Removes the leading basePath. With basePath "schema/a" and controlPath
                // "schema/a/b", this gives "/b" and then "b" after the leading slash is stripped.
                controlPath = controlPath.Substring(basePath.Length);
                if (controlPath.StartsWith("/"))
                    controlPath = controlPath.Substring(1);
            }

            // Removes the token folder prefix wherever it appears, so a folderTree pick of
            // "DBXL::DBXLMappingTokens/X" is stored as "X".
            if (controlPath.Contains("DBXL::DBXLMappingTokens/")) {
                controlPath = controlPath.Replace("DBXL::DBXLMappingTokens/", "");
            }
            // Set the path in our memory of the calling control
            SetNodeValue(m_currentFillNode, ".", controlPath);
            // close task pane
            CloseTaskPane();
            //clear calling controll
            SetNodeValue(e.Site, ".", "");
        }

        #endregion

        #region My Code
        /// <summary>
        /// This function opens the XML tree picker
        /// </summary>
        /// <param name="e"></param>
        private void PickColumnField(ClickedEventArgs e)
        {
            // The picked path goes into the my:Column field of the group the button belongs to,
            // and the button's control id travels with it as the refType flag.
            ShowTree(GetNode(e.Source, "my:Column"), e.ControlId);
        }

        /// <summary>
        /// All five column pick buttons share PickColumnField and differ only in the control id
        /// sent to the tree; the TreeStateNode handler treats btnPickReturnField specially.
        /// </summary>
        public void btnPickNode_Clicked(object sender, ClickedEventArgs e)
        {
            PickColumnField(e);
        }

        public void btnPickSortNode_Clicked(object sender, ClickedEventArgs e)
        {
            PickColumnField(e);
        }

        public void btnPickReturnField_Clicked(object sender, ClickedEventArgs e)
        {
            PickColumnField(e);
        }

        public void btnPickNode2_Clicked(object sender, ClickedEventArgs e)
        {
            PickColumnField(e);
        }

        public void btnPickField3_Clicked(object sender, ClickedEventArgs e)
        {
            PickColumnField(e);
        }

        public void btnPickBasePath_Clicked(object sender, ClickedEventArgs e)
        {
            // Targets the Query's basePath attribute instead of a column. The TreeStateNode
            // handler later reads that attribute as the base for return fields.
            ShowTree(GetNode(e.Source, "my:Columns/@my:basePath"), e.ControlId);
        }

        public void btnExport_Clicked(object sender, ClickedEventArgs e)
        {
            ExtractToExcel();
            
        }

        /// <summary>
        /// Returns the configured workbook location. When it is non-empty, the export sheets are
        /// first copied into that workbook; an empty result tells ExtractToExcel to save a new file
        /// instead.
        /// </summary>
        private string HandleFileUpdate(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            var targetFileName = GetNodeValue(MainDataSource.CreateNavigator(), "/my:ReportBuilder/my:Export/my:WorkbookLocation");
            if (!string.IsNullOrEmpty(targetFileName))
            {
                UpdateExistingFile(targetFileName, excelApp);
            }
            return targetFileName;
        }

        private void UpdateExistingFile(string targetFileName, Microsoft.Office.Interop.Excel.Application excelApp)
        {
            try
            {
                // Read before the target is opened, while the newly added export workbook is the
                // active one, so these are the export sheets.
                var sheets = excelApp.Worksheets;
                var targetFile = excelApp.Workbooks.Open(targetFileName);
                var targetSheets = targetFile.Worksheets;
                // Only mappings with a non-empty QueryName count. If there are none, each export
                // sheet is copied to the target sheet of the same name.
                var sheetMappings = this.GetNodes(MainDataSource.CreateNavigator(), "/my:ReportBuilder/my:Export/my:SheetMappings/my:SheetMapping[my:QueryName != '']");
                if (sheetMappings.Count > 0) //Use Sheet info provided by user
                {
                    foreach (XPathNavigator sheetMapping in sheetMappings)
                    {
                        string destSheetName = GetNodeValue(sheetMapping, "my:SheetName");
                        string destRange = GetNodeValue(sheetMapping, "my:TableName");
                        var srcSheetName = GetNodeValue(sheetMapping, "my:QueryName");
                        if (!String.IsNullOrEmpty(srcSheetName))
                        {
                            try
                            {
                                var sourceSheet = (Worksheet)sheets.get_Item(srcSheetName);
                                // A mapping without a sheet name writes to the target sheet named
                                // after the query sheet.
                                var destSheetNameToUse = string.IsNullOrEmpty(destSheetName) ? srcSheetName : destSheetName;
                                var destSheet = (Worksheet)targetSheets.get_Item(destSheetNameToUse);
                                UpdateRange(sourceSheet, destSheet);
                                
                                if (!string.IsNullOrEmpty(destRange))
                                {
                                    // Names the target's new used range, so the table name in the
                                    // mapping becomes a workbook name over the pasted data.
                                    destSheet.UsedRange.Name = destRange;
                                }
                            }
                            catch (Exception e)
                            {
                                // Two mappings for the same query can both fail, so a later
                                // error is added to that query's line.
                                sheetErrorDict[srcSheetName] = sheetErrorDict.ContainsKey(srcSheetName) ? sheetErrorDict[srcSheetName] + "; " + e.Message : e.Message;
                            }
                        }
                    }
                }
                else //default to copying all sheets by name from export file to target file
                {
                    foreach (Worksheet sourceSheet in sheets)
                    {
                        try
                        {
                            var destSheet = (Worksheet)targetSheets.get_Item(sourceSheet.Name);
                            UpdateRange(sourceSheet, destSheet);
                        }
                        catch (Exception e)
                        {
                            // Reached, for example, when the target has no sheet of that name; the
                            // remaining sheets are still copied.
                            sheetErrorDict.Add(sourceSheet.Name, e.Message);
                        }
                    }
                }


                // save effect to original file
                targetFile.Save();
            }
            catch (Exception e)
            {
                // Per-sheet failures are collected and the workbook is still saved. Failures
                // outside those handlers, such as opening or saving the target, are rethrown with
                // a prefix for ExtractToExcel to show.
                throw new Exception("An error occurred updating an existing file:" + Environment.NewLine + e.Message);
            }
        }

        /// <summary>
        /// Replaces the target's data in place. The top-left cell of its used range is read before
        /// clearing, and the source's used range is pasted there as values. With a target used
        /// range starting at B3, the new data also starts at B3, and cell formats stay because only
        /// contents are cleared.
        /// </summary>
        private void UpdateRange(Worksheet sourceSheet, Worksheet targetSheet)
        {
            var startRangeCol = targetSheet.UsedRange.Column;
            var startRangeRow = targetSheet.UsedRange.Row;
            // This has to follow the two reads above, since clearing can change what UsedRange
            // reports.
            targetSheet.UsedRange.ClearContents();
            sourceSheet.UsedRange.Copy(Type.Missing);
            Range rgTarget = (Range)targetSheet.Cells[startRangeRow, startRangeCol];
            unchecked
            {
                // Pasting values drops the source's formulas and formats and keeps only the cell
                // values.
                rgTarget.PasteSpecial(XlPasteType.xlPasteValues, XlPasteSpecialOperation.xlPasteSpecialOperationNone, Type.Missing, Type.Missing);
            }
        }

        /// <summary>
        /// Builds one worksheet per rows element in QueryResults, then either copies them into the
        /// configured workbook or saves them as a new file, and finally leaves Excel visible.
        /// Errors from the whole export are shown in a message box instead of being thrown.
        /// </summary>
        private void ExtractToExcel()
        {
            Microsoft.Office.Interop.Excel.Application excelApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
            sheetErrorDict = new Dictionary<string, string>();
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, nothing outside the results XML is fetched while it loads.
                doc.XmlResolver = null;
                doc.LoadXml(this.DataSources["QueryResults"].CreateNavigator().OuterXml);
                // Suppresses Excel prompts, such as the confirmation when deleting a sheet, until
                // the finally block turns them back on.
                excelApp.Application.DisplayAlerts = false;
                Microsoft.Office.Interop.Excel.Workbook wb = excelApp.Workbooks.Add();
                // The workbook's default sheet; each query sheet is inserted before it.
                Microsoft.Office.Interop.Excel.Worksheet sheet = (Microsoft.Office.Interop.Excel.Worksheet)wb.Sheets[1];
                foreach (XmlNode rows in doc.SelectNodes("Results/rows"))
                {
                    XmlNodeReader rowsNodeReader = new XmlNodeReader(rows);
                    // Positions the reader on the rows element, so ReadXml reads that element's
                    // subtree into the data set.
                    rowsNodeReader.Read();
                    DataSet ds = new DataSet();
                    // The row children become a table named "row", with column types inferred from
                    // their values.
                    ds.ReadXml(rowsNodeReader, XmlReadMode.InferTypedSchema);
                    // Inserting each new sheet before the default one keeps query order: after two
                    // queries the order is first query, second query, default sheet.
                    Microsoft.Office.Interop.Excel.Worksheet activeSheet = (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets.Add(sheet, Type.Missing, Type.Missing, Type.Missing);
                    activeSheet.Name = GenerateSheetName(rows.CreateNavigator());
                    // Null when a rows element has no row children. That query's sheet is then left
                    // empty.
                    System.Data.DataTable dt = ds.Tables["row"];
                    if (dt != null)
                        WriteDataToSheet(dt, activeSheet);
                }
                //handle file updates
                var targetFileName = HandleFileUpdate(excelApp);
                if (!string.IsNullOrEmpty(targetFileName))
                {
                    // The data has already been copied into the target workbook, so the export
                    // workbook is closed without saving.
                    wb.Close(false);
                }
                else
                {
                    //delete the Sheet1 sheet(form)
                    if (wb.Sheets.Count > 1)
                        sheet.Delete();

                    // The file goes into a ReportBuilderOutput folder under the user's Personal
                    // folder. Its name ends in an 18-digit timestamp down to ten-thousandths of a
                    // second, which gives each export its own name.
                    String outputDir = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "ReportBuilderOutput");
                    String filename = "ReportBuilderOutput" + DateTime.Now.ToString("yyyyMMddHHmmssffff");
                    String finalPath = System.IO.Path.Combine(outputDir, filename);
                    System.IO.FileInfo f = new System.IO.FileInfo(finalPath);
                    // Creates the output folder when it is missing; Create does nothing if the
                    // folder already exists.
                    f.Directory.Create();
                    wb.SaveAs(finalPath, Microsoft.Office.Interop.Excel.XlFileFormat.xlWorkbookDefault,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                if (sheetErrorDict.Keys.Count > 0)
                {
                    // Each failed sheet or query becomes one "name : message" line below the
                    // heading.
                    System.Windows.Forms.MessageBox.Show("Some errors occurred during export:" + sheetErrorDict.Aggregate("", (keyString, pair) => keyString + Environment.NewLine + pair.Key + " : " + pair.Value));
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("An error occurred exporting the data. " + Environment.NewLine + e.Message);
            }
            finally
            {
                // Excel is left running and shown, so the user sees the new workbook or the
                // updated target.
                excelApp.Application.DisplayAlerts = true;
                excelApp.Visible = true;
            }
        }

        /// <summary>
        /// For example, a docTypeName of "CustomerOrdersReportForRegion" with queryNum 3 gives
        /// "CustomerOrdersReport-3". Cutting to 20 characters keeps the name within Excel's
        /// 31-character sheet name limit for any queryNum up to ten digits.
        /// </summary>
        private string GenerateSheetName(XPathNavigator rows)
        {
            var sheetName = GetNodeValue(rows, "@docTypeName");
            if (sheetName.Length > 20)
                sheetName = sheetName.Substring(0, 20);
            return sheetName + "-" + GetNodeValue(rows, "@queryNum");
        }

        /// <summary>
        /// Writes the table as one block through a single Value2 assignment: row 1 holds the column
        /// names and the data rows follow. With 2 rows and 4 columns, n is 3 and the block is
        /// A1:C3.
        /// </summary>
        private void WriteDataToSheet(System.Data.DataTable dt, Worksheet sh)
        {
            try
            {
                int m = dt.Rows.Count;
                int n = dt.Columns.Count -1; //don't print last column. it's an id field.
                // write a 2-dim array to the cells below heading row 1
                object[,] objData = new object[m + 1, n];
                for (int j = 0; j < n; j++)
                {
                    objData[0, j] = dt.Columns[j].ColumnName;
                    for (int i = 0; i < m; i++)
                        objData[i + 1, j] = dt.Rows[i][j];
                }

                Range rgStartCell = (Range)sh.Cells[1, 1];
                Range rgEndCell = (Range)sh.Cells[m + 1, n];
                sh.get_Range(rgStartCell, rgEndCell).Value2 = objData;
            }
            catch (Exception e)
            {
                // Rethrown with a prefix; ExtractToExcel's handler shows the message.
                throw new Exception("An error occurred writing data to Excel: " + Environment.NewLine + e.Message);
            }
        }


        public void WorkbookLocation_Changed(object sender, XmlEventArgs e)
        {
            PopulateExportDropdowns();
        }

        /// <summary>
        /// Rebuilds the FormLogic Sheets and Tables lists from the workbook at WorkbookLocation.
        /// The old entries are deleted, then one entry per worksheet and per visible name is cloned
        /// from the form's sample data. Errors are shown in a message box, and Excel is quit in
        /// finally.
        /// </summary>
        private void PopulateExportDropdowns()
        {
            //obtain target file name to read from
            var targetFileName = GetNodeValue(MainDataSource.CreateNavigator(), "/my:ReportBuilder/my:Export/my:WorkbookLocation");
            //if no target file is provided, exit. we'll copy the new sheets by name
            if (string.IsNullOrEmpty(targetFileName)) return; 
            // A separate Excel instance used only to read the workbook; it is quit again in
            // finally.
            Microsoft.Office.Interop.Excel.Application excelApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
            try
            {
                // The third argument opens the workbook read-only.
                var targetFile = excelApp.Workbooks.Open(targetFileName, Type.Missing, true);
                var targetSheets = targetFile.Sheets;
                //obtain dropdown nodes from form
                var sheetParent = GetNode(FormLogicDom, "/FormLogic/Export/Sheets");
                //store first sheetNode
                var firstSheetNode = GetNode(sheetParent, "Sheet[1]");
                //store last sheetNode
                var lastSheetNode = GetNode(sheetParent, "Sheet[last()]");

                var tableParent = GetNode(FormLogicDom, "/FormLogic/Export/Tables");
                //store first tableNode
                var firstTableNode = GetNode(tableParent, "Table[1]");
                //store last tableNode
                var lastTableNode = GetNode(tableParent, "Table[last()]");

                //remove existing form nodes
                this.DeleteRange(firstSheetNode, lastSheetNode);
                // Each run is deleted from its first through its last node before new entries are
                // appended. An empty list leaves both nodes null and is skipped.
                this.DeleteRange(firstTableNode, lastTableNode);

                //obtain sample data
                XmlDocument sampleDataXmlDoc = new XmlDocument();
                sampleDataXmlDoc.XmlResolver = null;
                // The template nodes for the new entries come from sampledata.xml in the form
                // template package.
                using (var sampleDataStream = Template.OpenFileFromPackage("sampledata.xml"))
                    sampleDataXmlDoc.Load(sampleDataStream);
                var sampleDataDom = sampleDataXmlDoc.CreateNavigator();

                //add sheets to form
                foreach (Worksheet worksheet in targetSheets)
                {
                    //add sheet
                    AddSheetToDropDown(worksheet.Name, sheetParent, sampleDataDom);
                }

                //add tables to form
                foreach (Name name in targetFile.Names)
                {
                    // Hidden names are not offered in the dropdown.
                    if (!name.Visible)
                    {
                        continue;
                    }
                    else
                    {
                        var nameString = name.Name;
                        int pos = nameString.IndexOf("!");
                        string parentName = "";
                        // A sheet-scoped name such as "Sheet1!Total" gives the parent "Sheet1"; a
                        // workbook-level name has no "!" and keeps an empty parent.
                        if (pos > 0)
                        {
                            parentName = nameString.Substring(0, pos);
                        }
                        AddTableToDropDown(nameString, parentName, tableParent, sampleDataDom);
                    }
                }



            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
            finally
            {
                excelApp.Quit();
            }
        }

        private void AddSheetToDropDown(string name, XPathNavigator sheetParent, XPathNavigator sampleDataDom)
        {
            // The sample document's template Sheet node is overwritten on every call and then
            // appended, and appending inserts a copy. The value must therefore be set before
            // AppendChild.
            var sheetNode = GetNode(sampleDataDom, "/my:ReportBuilder/xd:DataConnection[@Name='FormLogic']/FormLogic/Export/Sheets/Sheet").Clone();
            sheetNode.SetValue(name); //this is the text value shown in the dropdown
            sheetParent.AppendChild(sheetNode);
        }

        private void AddTableToDropDown(string tableName, string sheetname, XPathNavigator tableParent, XPathNavigator sampleDataDom)
        {
            // Same pattern as AddSheetToDropDown: the template Table's SheetName and TableName are
            // overwritten, then a copy is appended.
            var tableNode = GetNode(sampleDataDom, "/my:ReportBuilder/xd:DataConnection[@Name='FormLogic']/FormLogic/Export/Tables/Table").Clone();
            tableNode.SelectSingleNode("SheetName").SetValue(sheetname);
            tableNode.SelectSingleNode("TableName").SetValue(tableName); //this is the text value shown in the dropdown
            tableParent.AppendChild(tableNode);
        }

        /// <summary>
        /// Removes the sibling nodes from firstNode through lastNode, inclusive.
        /// </summary>
        private void DeleteRange(XPathNavigator firstNode, XPathNavigator lastNode)
        {
            if (firstNode == null || lastNode == null) return;
            firstNode.DeleteRange(lastNode);
        }

        #endregion

        #region generated code

        public event System.EventHandler Startup;
        public event System.EventHandler Shutdown;

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public FormCode(System.AddIn.Contract.Collections.IRemoteArgumentArrayContract initArgs)
            : base(initArgs)
        {
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override string PrimaryCookie
        {
            get
            {
                return "XmlForm";
            }
        }

        internal Microsoft.Office.InfoPath.Application Application;
        internal Microsoft.Office.InfoPath.EventManager EventManager;

        /// <summary>
        /// The host objects fetched here are needed by InternalStartup, which FinishInitialization
        /// calls afterwards.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void OnStartup()
        {
            base.OnStartup();
            this.Application = ((Microsoft.Office.InfoPath.Application)(this.GetHostObject("Microsoft.Office.InfoPath.Application", "Application")));
            this.EventManager = ((Microsoft.Office.InfoPath.EventManager)(this.GetHostObject("Microsoft.Office.InfoPath.EventManager", "EventManager")));
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            base.FinishInitialization();
            // Handlers are registered before any Startup subscriber runs.
            this.InternalStartup();
            if ((this.Startup != null))
            {
                this.Startup(this, System.EventArgs.Empty);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            // Shutdown subscribers run before the base class shuts down.
            if ((this.Shutdown != null))
            {
                this.Shutdown(this, System.EventArgs.Empty);
            }
            base.OnShutdown();
        }

        #endregion
    }
}
