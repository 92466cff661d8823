// Small working replacement for the document-query web service that the form's connections call:
// DocumentService.exe PREFIX FOLDER, e.g. http://127.0.0.1:8085/ docs. It listens on loopback only
// and answers a POST whose body holds a query element; the element's text is a query such as
//   <Query docType="Orders" basePath="/o:Order/o:Line" xmlns:o="urn:orders">
//     <Column name="Product">o:Product</Column><Filter>o:Qty &gt; 1</Filter><Sort>o:Product</Sort></Query>
// It runs the query over FOLDER/docType/*.xml and returns a row for each base node that passes the
// filter, with an element per column, sorted, under <RequestResponse><result><rows>.
namespace DocumentService
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;

    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Answering queries at " + args[0] + " from " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix, string folder)
        {
            if (!new Uri(prefix).IsLoopback)
                throw new ArgumentException("The service listens on loopback only: " + prefix);
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    Answer(context, folder);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            try
            {
                XElement request = XElement.Load(context.Request.InputStream);
                XElement query = XElement.Parse(request.Descendants().First(e => e.Name.LocalName == "query").Value);
                var ns = new XmlNamespaceManager(new NameTable());
                foreach (XAttribute declaration in query.Attributes().Where(a => a.IsNamespaceDeclaration))
                    ns.AddNamespace(declaration.Name.LocalName, declaration.Value);
                string filter = (string)query.Element("Filter");
                string sort = (string)query.Element("Sort");
                var rows = Directory.GetFiles(Path.Combine(folder, (string)query.Attribute("docType")), "*.xml").OrderBy(f => f)
                    .SelectMany(f => new XPathDocument(f).CreateNavigator().Select((string)query.Attribute("basePath"), ns).Cast<XPathNavigator>().Select(n => n.Clone()))
                    .Where(node => filter == null || (bool)node.Evaluate("boolean(" + filter + ")", ns))
                    .OrderBy(node => sort == null ? "" : (string)node.Evaluate("string(" + sort + ")", ns), StringComparer.Ordinal)
                    .Select(node => new XElement("row", query.Elements("Column").Select(column =>
                        new XElement(XmlConvert.EncodeLocalName((string)column.Attribute("name")), node.Evaluate("string(" + column.Value + ")", ns)))));
                XNamespace tns = request.Name.Namespace;
                var response = new XElement(tns + (request.Name.LocalName + "Response"), new XElement(tns + "result", new XElement("rows", rows)));
                context.Response.ContentType = "text/xml; charset=utf-8";
                response.Save(context.Response.OutputStream);
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                using (var writer = new StreamWriter(context.Response.OutputStream))
                    writer.Write(e.Message);
            }
            context.Response.Close();
        }
    }
}
