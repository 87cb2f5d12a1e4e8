// Stand-in for Microsoft.Office.Interop.Excel (not served; drives Excel over COM): the enum members the importer uses, Excel's values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlFindLookIn
    {
        xlValues = -4163
    }

    public enum XlLookAt
    {
        xlWhole = 1,
        xlPart = 2
    }

    public enum XlSearchDirection
    {
        xlNext = 1
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }

    public enum XlCellType
    {
        xlCellTypeLastCell = 11
    }
}
