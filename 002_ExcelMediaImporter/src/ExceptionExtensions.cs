using System;
using System.Text;

namespace ExcelMediaImporter
{
  public static class ExceptionExtensions
  {
    /// <summary>
    /// The messages of the exception and its inner exceptions, one a line, each inner one indented
    /// one step further.
    /// </summary>
    public static string GetMessageTree(this Exception exception)
    {
      var sb = new StringBuilder();
      var indent = "";
      for (var e = exception; e != null; e = e.InnerException)
      {
        sb.Append(indent).Append(e.Message);
        if (e.InnerException != null)
          sb.AppendLine();
        indent += "\t";
      }
      return sb.ToString();
    }
  }
}
