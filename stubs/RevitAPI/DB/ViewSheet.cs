// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A sheet, numbered, that views are placed on.</summary>
    public partial class ViewSheet : View
    {
        internal string sheetNumber = "";

        internal ViewSheet() { }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            int n = 1;
            while (document.First<ViewSheet>(s => s.sheetNumber == "A" + n) != null) n++;
            ViewSheet v = new ViewSheet { viewType = ViewType.DrawingSheet, sheetNumber = "A" + n, categoryId = new ElementId(BuiltInCategory.OST_Sheets) };
            document.AddElement(v);
            v.NameFree("Unnamed");
            return v;
        }

        public string SheetNumber
        {
            get { return sheetNumber; }
            set
            {
                if (string.IsNullOrEmpty(value) || document.First<ViewSheet>(s => s != this && s.sheetNumber == value) != null)
                    throw new System.ArgumentException("The sheet number is empty or in use.");
                sheetNumber = value;
            }
        }
    }
}
