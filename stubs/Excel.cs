// Stand-in for the spreadsheet program's object model (namespace Microsoft.Office.Interop.Excel):
// the members FormCode.cs calls, over real .xlsx workbooks kept with the ClosedXML package. There is
// no window: Visible and DisplayAlerts are only kept. Copy puts a range on the program's clipboard,
// PasteSpecial pastes its values.
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using ClosedXML.Excel;

    public enum XlPasteType
    {
        xlPasteValues = -4163
    }

    public enum XlPasteSpecialOperation
    {
        xlPasteSpecialOperationNone = -4142
    }

    public enum XlFileFormat
    {
        xlWorkbookDefault = 51
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }

    public interface Application
    {
        Application Application { get; }
        bool DisplayAlerts { get; set; }
        bool Visible { get; set; }
        Workbooks Workbooks { get; }
        Sheets Worksheets { get; }
        void Quit();
    }

    public class ApplicationClass : Application
    {
        internal readonly List<Workbook> Books = new List<Workbook>();

        public ApplicationClass()
        {
            Workbooks = new Workbooks { App = this };
        }

        public Application Application { get { return this; } }
        public bool DisplayAlerts { get; set; } = true;
        public bool Visible { get; set; }
        public Workbooks Workbooks { get; private set; }

        // The sheets of the active workbook: the one last added or opened.
        public Sheets Worksheets { get { return Books.Last().Worksheets; } }

        public void Quit()
        {
            foreach (Workbook book in Books.ToList())
                book.Close(false);
        }
    }

    public class Workbooks
    {
        internal ApplicationClass App;

        public Workbook Add()
        {
            var book = new XLWorkbook();
            book.AddWorksheet("Sheet1");
            return Activate(book);
        }

        public Workbook Open(string filename, object updateLinks = null, object readOnly = null)
        {
            // updateLinks and readOnly are ignored, so the file always opens for writing; Excel
            // honours readOnly.
            return Activate(new XLWorkbook(filename));
        }

        private Workbook Activate(XLWorkbook book)
        {
            var workbook = new Workbook { App = App, Book = book };
            App.Books.Add(workbook);
            return workbook;
        }
    }

    public class Workbook
    {
        internal ApplicationClass App;
        internal XLWorkbook Book;

        public Sheets Sheets { get { return new Sheets { Book = Book }; } }
        public Sheets Worksheets { get { return Sheets; } }

        // Workbook names, and sheet names as Sheet!Name.
        public IEnumerable<Name> Names
        {
            get
            {
                return Book.DefinedNames.Select(n => new DefinedName { Name = n.Name, Visible = n.Visible })
                    .Concat(Book.Worksheets.SelectMany(s => s.DefinedNames.Select(n => new DefinedName { Name = s.Name + "!" + n.Name, Visible = n.Visible })));
            }
        }

        public void Save()
        {
            Book.Save();
        }

        public void SaveAs(object filename, object fileFormat, object password, object writeResPassword, object readOnlyRecommended,
            object createBackup, XlSaveAsAccessMode accessMode, object conflictResolution, object addToMru, object textCodepage,
            object textVisualLayout, object local)
        {
            // Only filename is used: fileFormat, the passwords and accessMode are ignored, though
            // Excel applies them, and a name with no extension gets .xlsx.
            string file = (string)filename;
            Book.SaveAs(Path.HasExtension(file) ? file : file + ".xlsx");
        }

        // Closes without saving, as FormCode asks (false).
        public void Close(object saveChanges)
        {
            // saveChanges is ignored and the book is disposed unsaved; Excel saves it first when
            // true is passed.
            App.Books.Remove(this);
            Book.Dispose();
        }
    }

    public class Sheets : IEnumerable
    {
        internal XLWorkbook Book;

        public int Count { get { return Book.Worksheets.Count; } }

        // From 1, or by name.
        [System.Runtime.CompilerServices.IndexerName("Default")]
        public object this[object index] { get { return get_Item(index); } }

        public object get_Item(object index)
        {
            return new Worksheet { Sheet = index is string ? Book.Worksheet((string)index) : Book.Worksheet((int)index) };
        }

        // Adds a sheet before the sheet given.
        public object Add(object before, object after, object count, object type)
        {
            int number = Count + 1;
            while (Book.Worksheets.Contains("Sheet" + number))
                number++;
            // Only before is used, and a null before throws here; Excel honours after and count,
            // and adds before the active sheet when both before and after are omitted.
            return new Worksheet { Sheet = Book.Worksheets.Add("Sheet" + number, ((Worksheet)before).Sheet.Position) };
        }

        public IEnumerator GetEnumerator()
        {
            return Book.Worksheets.Select(s => new Worksheet { Sheet = s }).ToList().GetEnumerator();
        }
    }

    public class Worksheet
    {
        internal IXLWorksheet Sheet;

        public string Name
        {
            get { return Sheet.Name; }
            set { Sheet.Name = value; }
        }

        public Range UsedRange { get { return new Range { Area = Sheet.RangeUsed() ?? Sheet.Range("A1") }; } }
        public Range Cells { get { return new Range { Area = Sheet.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber) }; } }

        public void Delete()
        {
            Sheet.Delete();
        }

        public Range get_Range(object cell1, object cell2)
        {
            return new Range { Area = Sheet.Range(((Range)cell1).Area.RangeAddress.FirstAddress, ((Range)cell2).Area.RangeAddress.LastAddress) };
        }
    }

    public class Range
    {
        private static Range clipboard;
        internal IXLRange Area;

        public int Row { get { return Area.RangeAddress.FirstAddress.RowNumber; } }
        public int Column { get { return Area.RangeAddress.FirstAddress.ColumnNumber; } }

        // The cell at row and column from 1, within this range.
        public object this[int row, int column] { get { return new Range { Area = Area.Cell(row, column).AsRange() }; } }

        public object Value2
        {
            set
            {
                var values = (object[,])value;
                for (int i = 0; i < values.GetLength(0); i++)
                    for (int j = 0; j < values.GetLength(1); j++)
                        Area.Cell(i + 1, j + 1).Value = XLCellValue.FromObject(values[i, j] is DBNull ? null : values[i, j]);
            }
        }

        // Creates the workbook name, or a sheet's for Sheet!Name, or moves it to this range.
        public object Name
        {
            set
            {
                string name = (string)value;
                IXLDefinedNames names = Area.Worksheet.Workbook.DefinedNames;
                int bang = name.IndexOf('!');
                if (bang > 0)
                {
                    names = Area.Worksheet.Workbook.Worksheet(name.Substring(0, bang)).DefinedNames;
                    name = name.Substring(bang + 1);
                }
                if (names.Contains(name))
                    names.Delete(name);
                names.Add(name, Area);
            }
        }

        public void ClearContents()
        {
            Area.Clear(XLClearOptions.Contents);
        }

        public void Copy(object destination)
        {
            // destination is ignored and the range is only kept in a static field shared by all
            // ranges; Excel copies straight to destination when one is given.
            clipboard = this;
        }

        // Pastes the values of the clipboard's range from this cell on.
        public void PasteSpecial(XlPasteType paste, XlPasteSpecialOperation operation, object skipBlanks, object transpose)
        {
            // All four arguments are ignored and values are always pasted, with no blank skipping
            // or transposing, which Excel would apply.
            IXLRange source = clipboard.Area;
            foreach (IXLCell cell in source.Cells())
                Area.Worksheet.Cell(Row + cell.Address.RowNumber - clipboard.Row, Column + cell.Address.ColumnNumber - clipboard.Column).Value = cell.Value;
        }
    }

    public interface Name
    {
        string Name { get; }
        bool Visible { get; }
    }

    internal class DefinedName : Name
    {
        public string Name { get; set; }
        public bool Visible { get; set; }
    }
}
