// Stand-in for the form host (namespace Microsoft.Office.InfoPath): the members FormCode.cs calls,
// and the host's own part. Open loads a form from a template folder (manifest.xml names its data
// sources, connections and views), creates the form code, runs its start-up and fires Loading; Click,
// SetContext and Save are the user's actions. Each data source raises the registered Changed handlers
// after a node at or under the registered XPath changes, whoever changed it.
namespace Microsoft.Office.InfoPath
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Xml;
    using System.Xml.XPath;
    using Microsoft.VisualStudio.Tools.Applications.Contract;
    using System.AddIn.Contract.Collections;

    public delegate void LoadingEventHandler(object sender, LoadingEventArgs e);
    public delegate void XmlChangedEventHandler(object sender, XmlEventArgs e);
    public delegate void ContextChangedEventHandler(object sender, ContextChangedEventArgs e);
    public delegate void SaveEventHandler(object sender, SaveEventArgs e);
    public delegate void ClickedEventHandler(object sender, ClickedEventArgs e);

    public class LoadingEventArgs : EventArgs
    {
    }

    public class XmlEventArgs : EventArgs
    {
        /// <summary>
        /// Only NewValue and Site are filled; InfoPath's XmlEventArgs also gives the old value, the
        /// operation and the old and new parents.
        /// </summary>
        public string NewValue { get; internal set; }
        public XPathNavigator Site { get; internal set; }
    }

    public class ContextChangedEventArgs : EventArgs
    {
        public string ChangeType { get; internal set; }
        public XPathNavigator Context { get; internal set; }
    }

    public class SaveEventArgs : EventArgs
    {
        internal XmlFormHostItem Form;

        public void PerformSaveOperation()
        {
            Form.MainDataSource.Document.Save(Form.FormFile);
        }
    }

    public class ClickedEventArgs : EventArgs
    {
        public XPathNavigator Source { get; internal set; }
        public string ControlId { get; internal set; }
    }

    public class Application
    {
    }

    // The handlers are fields so that the host can raise them.
    public class FormEvents
    {
        public LoadingEventHandler Loading;
        public ContextChangedEventHandler ContextChanged;
        public SaveEventHandler Save;
    }

    public class XmlEvent
    {
        internal string XPath;
        /// <summary>
        /// Only Changed exists, raised after the change; InfoPath's XmlEvent also offers Changing
        /// and Validating, raised before it.
        /// </summary>
        public XmlChangedEventHandler Changed;
    }

    public class ButtonEvent
    {
        public ClickedEventHandler Clicked;
    }

    public class XmlEvents
    {
        internal XmlFormHostItem Form;

        public XmlEvent this[string xpath]
        {
            get { return this[xpath, ""]; }
        }

        public XmlEvent this[string xpath, string dataSource]
        {
            get
            {
                var xmlEvent = new XmlEvent { XPath = xpath };
                Form.DataSources[dataSource].Events.Add(xmlEvent);
                return xmlEvent;
            }
        }
    }

    public class ControlEvents
    {
        private readonly Dictionary<string, ButtonEvent> buttons = new Dictionary<string, ButtonEvent>();

        public object this[string controlId]
        {
            get
            {
                if (!buttons.ContainsKey(controlId))
                    buttons[controlId] = new ButtonEvent();
                return buttons[controlId];
            }
        }
    }

    public class EventManager
    {
        public FormEvents FormEvents { get; } = new FormEvents();
        public XmlEvents XmlEvents { get; } = new XmlEvents();
        public ControlEvents ControlEvents { get; } = new ControlEvents();
    }

    public class DataSource
    {
        internal readonly XmlDocument Document = new XmlDocument();
        internal readonly List<XmlEvent> Events = new List<XmlEvent>();
        private readonly XmlNamespaceManager namespaceManager;

        internal DataSource(string file, XmlNamespaceManager namespaceManager)
        {
            this.namespaceManager = namespaceManager;
            Document.Load(file);
            Document.NodeChanged += NodeChanged;
            Document.NodeInserted += NodeChanged;
            Document.NodeRemoved += NodeChanged;
        }

        public XPathNavigator CreateNavigator()
        {
            return Document.CreateNavigator();
        }

        private void NodeChanged(object sender, XmlNodeChangedEventArgs e)
        {
            // A text node's change, or a removal, is a change of the element or attribute holding it.
            XmlNode changed = e.Node;
            if (e.Action == XmlNodeChangedAction.Remove || !(changed is XmlElement || changed is XmlAttribute))
                changed = e.NewParent ?? e.OldParent;
            foreach (XmlEvent xmlEvent in Events.ToArray())
            {
                List<XPathNavigator> sites = Document.CreateNavigator().Select(xmlEvent.XPath, namespaceManager)
                    .Cast<XPathNavigator>().Select(site => site.Clone()).ToList();
                for (XmlNode node = changed; node != null; node = node is XmlAttribute ? ((XmlAttribute)node).OwnerElement : node.ParentNode)
                {
                    XPathNavigator site = sites.FirstOrDefault(s => ((IHasXmlNode)s).GetNode() == node);
                    if (site != null)
                    {
                        xmlEvent.Changed?.Invoke(this, new XmlEventArgs { NewValue = changed.InnerText, Site = site });
                        break;
                    }
                }
            }
        }
    }

    public class DataConnection
    {
    }

    public class WebServiceConnection : DataConnection
    {
        internal DataSource DataSource;
        internal XmlNamespaceManager NamespaceManager;

        public Uri ServiceUrl { get; set; }

        // In seconds.
        public int Timeout { get; set; } = 30;

        // Posts the query fields to ServiceUrl and puts the answer under dfs:dataFields.
        public void Execute()
        {
            XmlDocument data = DataSource.Document;
            var request = (HttpWebRequest)WebRequest.Create(ServiceUrl);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Timeout = Timeout * 1000;
            // The query element is posted bare as the body, not wrapped in the SOAP envelope
            // InfoPath sends, and no SOAPAction header is set.
            byte[] body = Encoding.UTF8.GetBytes(data.SelectSingleNode("/dfs:myFields/dfs:queryFields/*", NamespaceManager).OuterXml);
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            var answer = new XmlDocument();
            using (WebResponse response = request.GetResponse())
                answer.Load(response.GetResponseStream());
            XmlNode dataFields = data.SelectSingleNode("/dfs:myFields/dfs:dataFields", NamespaceManager);
            dataFields.InnerXml = "";
            dataFields.AppendChild(data.ImportNode(answer.DocumentElement, true));
        }
    }

    public class DataConnections
    {
        internal readonly Dictionary<string, DataConnection> Items = new Dictionary<string, DataConnection>();

        public DataConnection this[string name]
        {
            get
            {
                DataConnection connection;
                Items.TryGetValue(name, out connection);
                return connection;
            }
        }
    }

    public class ViewInfos
    {
        internal List<string> Names;

        public string CurrentView { get; private set; }

        internal ViewInfos(List<string> names)
        {
            Names = names;
            CurrentView = names[0];
        }

        public void SwitchView(string name)
        {
            if (!Names.Contains(name))
                throw new ArgumentException("The form has no view " + name);
            CurrentView = name;
        }
    }

    public class TaskPane
    {
        public bool Visible { get; set; }
    }

    public class HtmlTaskPane : TaskPane
    {
        public string Url { get; private set; }

        public void Navigate(string url)
        {
            // Only the address is kept and nothing is loaded, while InfoPath shows the page in the
            // task pane.
            Url = url;
        }
    }

    public class FormTemplate
    {
        internal string Folder;

        public Stream OpenFileFromPackage(string name)
        {
            return File.OpenRead(Path.Combine(Folder, name));
        }
    }

    public abstract class XmlFormHostItem
    {
        private readonly EventManager eventManager = new EventManager();
        private readonly Application application = new Application();
        internal string FormFile;

        public Dictionary<string, DataSource> DataSources { get; } = new Dictionary<string, DataSource>();
        public DataSource MainDataSource { get { return DataSources[""]; } }
        public DataConnections DataConnections { get; } = new DataConnections();
        public XmlNamespaceManager NamespaceManager { get; } = new XmlNamespaceManager(new NameTable());
        public ViewInfos ViewInfos { get; private set; }
        public List<TaskPane> TaskPanes { get; } = new List<TaskPane> { new HtmlTaskPane() };
        public FormTemplate Template { get; } = new FormTemplate();

        protected XmlFormHostItem(IRemoteArgumentArrayContract initArgs)
        {
            eventManager.XmlEvents.Form = this;
        }

        protected abstract string PrimaryCookie { get; }

        protected virtual void OnStartup()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnShutdown()
        {
        }

        protected object GetHostObject(string typeName, string cookie)
        {
            return typeName == typeof(EventManager).FullName ? (object)eventManager : application;
        }

        /// <summary>
        /// Opens a form: the class of formCode marked as entry point, the template in templateFolder
        /// and the main data of formFile, or the template's blank file when formFile is null.
        /// </summary>
        public static XmlFormHostItem Open(Assembly formCode, string templateFolder, string formFile)
        {
            Type type = formCode.GetTypes().First(t => t.IsDefined(typeof(EntryPointAttribute), false));
            var form = (XmlFormHostItem)Activator.CreateInstance(type, new object[] { null });
            var manifest = new XmlDocument();
            manifest.Load(Path.Combine(templateFolder, "manifest.xml"));
            foreach (XmlElement ns in manifest.SelectNodes("/manifest/namespace"))
                form.NamespaceManager.AddNamespace(ns.GetAttribute("prefix"), ns.GetAttribute("uri"));
            form.Template.Folder = templateFolder;
            form.FormFile = formFile;
            form.DataSources[""] = new DataSource(formFile ?? Path.Combine(templateFolder, manifest.DocumentElement.GetAttribute("mainData")), form.NamespaceManager);
            foreach (XmlElement source in manifest.SelectNodes("/manifest/dataSource"))
                form.DataSources[source.GetAttribute("name")] = new DataSource(Path.Combine(templateFolder, source.GetAttribute("file")), form.NamespaceManager);
            foreach (XmlElement connection in manifest.SelectNodes("/manifest/webServiceConnection"))
                form.DataConnections.Items[connection.GetAttribute("name")] = new WebServiceConnection
                {
                    ServiceUrl = new Uri(connection.GetAttribute("url")),
                    DataSource = connection.HasAttribute("dataSource") ? form.DataSources[connection.GetAttribute("dataSource")] : null,
                    NamespaceManager = form.NamespaceManager
                };
            form.ViewInfos = new ViewInfos(manifest.SelectNodes("/manifest/view/@name").Cast<XmlNode>().Select(n => n.Value).ToList());
            form.OnStartup();
            form.FinishInitialization();
            form.eventManager.FormEvents.Loading?.Invoke(form, new LoadingEventArgs());
            return form;
        }

        /// <summary>The user clicks a button; xpath is its row in the main data (null: the root).</summary>
        public void Click(string controlId, string xpath)
        {
            var source = MainDataSource.CreateNavigator().SelectSingleNode(xpath ?? "/*", NamespaceManager);
            ((ButtonEvent)eventManager.ControlEvents[controlId]).Clicked?.Invoke(this, new ClickedEventArgs { Source = source, ControlId = controlId });
        }

        public void SetContext(string xpath, string changeType)
        {
            var context = MainDataSource.CreateNavigator().SelectSingleNode(xpath, NamespaceManager);
            eventManager.FormEvents.ContextChanged?.Invoke(this, new ContextChangedEventArgs { ChangeType = changeType, Context = context });
        }

        /// <summary>Saves the form, to file when it is given, else to the file it was opened from.</summary>
        public void Save(string file)
        {
            FormFile = file ?? FormFile;
            eventManager.FormEvents.Save?.Invoke(this, new SaveEventArgs { Form = this });
        }
    }
}
