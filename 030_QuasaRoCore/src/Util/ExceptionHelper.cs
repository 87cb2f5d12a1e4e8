/*
 * Builds a multi-line text report of an exception and its chain of inner exceptions, one block for
 * each from outermost to innermost, and ends it with the process's current directory.
 */
using System;
using System.IO;
using System.Text;

namespace QuasaRo.Core.Util
{
    public static class ExceptionHelper
    {
        public static string GenerateDetailedExceptionMessage(Exception exception)
        {
            var sb = new StringBuilder();

            // Follows only InnerException, so an AggregateException reports just its first inner
            // exception. A null argument yields only the directory line.
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                sb.AppendLine("Exception    : " + ex.GetType().FullName);
                sb.AppendLine("Message      : " + ex.Message);
                sb.AppendLine("Source       : " + ex.Source);
                // TargetSite and its declaring type can be null, e.g. on an exception that was
                // never thrown, so those lines are written only when present.
                var ts = ex.TargetSite;
                if (ts != null)
                {
                    sb.AppendLine("TargetSite   : " + ts.Name);
                    var dt = ts.DeclaringType;
                    if (dt != null)
                    {
                        sb.AppendLine("DeclaringType: " + dt.FullName);
                        var a = dt.Assembly;
                        if (a != null)
                        {
                            sb.AppendLine("Assembly     : " + a.FullName);
                        }
                    }
                }
                sb.AppendLine("######################################");
            }

            var d = Directory.GetCurrentDirectory();
            sb.AppendLine("CurrentDir: " + d);

            return sb.ToString();
        }
    }
}
