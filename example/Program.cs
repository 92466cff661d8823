// The start: does the form host's part. It opens the form of FormCode.dll from TEMPLATE_FOLDER (with
// the main data of FORM_FILE, if given), then reads the user's actions from standard input, one a line:
//   click CONTROL_ID [XPATH]             a button; XPATH is its row in the main data
//   set [DATASOURCE] XPATH VALUE         typing into a field (no DATASOURCE: the main data)
//   context XPATH                        the user moves into a node
//   save [FILE]                          saves the form
//   show [DATASOURCE]                    its XML, the current view and the task pane
namespace ReportBuilderHost
{
    using System;
    using System.Xml;
    using Microsoft.Office.InfoPath;

    public static class Program
    {
        public static void Main(string[] args)
        {
            XmlFormHostItem form = XmlFormHostItem.Open(typeof(InfoPath_Form_Template.FormCode).Assembly, args[0], args.Length > 1 ? args[1] : null);
            Console.WriteLine("Form opened. Commands: click, set, context, save, show.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                string rest = words.Length > 1 ? words[1] : null;
                try
                {
                    switch (words[0])
                    {
                        case "click":
                            string[] button = rest.Split(new[] { ' ' }, 2);
                            form.Click(button[0], button.Length > 1 ? button[1] : null);
                            break;
                        case "set":
                            string dataSource = "";
                            if (!rest.StartsWith("/"))
                            {
                                dataSource = rest.Split(' ')[0];
                                rest = rest.Substring(dataSource.Length + 1);
                            }
                            string[] field = rest.Split(new[] { ' ' }, 2);
                            form.DataSources[dataSource].CreateNavigator().SelectSingleNode(field[0], form.NamespaceManager).SetValue(field.Length > 1 ? field[1] : "");
                            break;
                        case "context":
                            form.SetContext(rest, "ContextNode");
                            break;
                        case "save":
                            form.Save(rest);
                            break;
                        case "show":
                            using (XmlWriter writer = XmlWriter.Create(Console.Out, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                                form.DataSources[rest ?? ""].CreateNavigator().WriteSubtree(writer);
                            Console.WriteLine();
                            Console.WriteLine("view: " + form.ViewInfos.CurrentView + "; task pane: " + (form.TaskPanes[0].Visible ? "open" : "closed"));
                            break;
                        case "":
                            break;
                        default:
                            Console.WriteLine("unknown command: " + words[0]);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }
    }
}
