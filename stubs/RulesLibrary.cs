// Plain stand-in for the rules library that the form calls (Qdabra.Tools.RulesLibrary), which cannot
// be had here. It keeps a context node (the main data's root on load, the new context on a context
// change), runs a command written to /QdabraRules/Command as an XPath expression from that node and
// writes the result as text to /QdabraRules/Result, and saves the form on Save.
namespace Qdabra.Tools.RulesLibrary
{
    using System.Xml.XPath;
    using Microsoft.Office.InfoPath;

    public static class qRulesMain
    {
        private static XPathNavigator context;

        public static void FormLoad(XmlFormHostItem form, Application app, LoadingEventArgs e)
        {
            context = form.MainDataSource.CreateNavigator().SelectSingleNode("/*");
        }

        public static void ContextChanged(XmlFormHostItem form, Application app, ContextChangedEventArgs e)
        {
            context = e.Context;
        }

        public static void ExecuteCommand(XmlFormHostItem form, Application app, XmlEventArgs e)
        {
            string result = (string)context.Evaluate("string(" + e.NewValue + ")", form.NamespaceManager);
            form.DataSources["QdabraRules"].CreateNavigator().SelectSingleNode("/QdabraRules/Result").SetValue(result);
        }

        public static void FormSave(XmlFormHostItem form, Application app, SaveEventArgs e)
        {
            e.PerformSaveOperation();
        }
    }
}
