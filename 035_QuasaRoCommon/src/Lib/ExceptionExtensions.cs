/*
 * Turns exceptions into log text and searches their inner-exception chains, including lookup of a
 * numbered error inside a SqlException found anywhere in that chain. Both the full string and the
 * search walk InnerException from the outer exception inward.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

#endregion

namespace QuasaRo.Common.Lib
{
	public static class ExceptionExtensions
	{
		public static string ToSimpleExceptionString(this Exception e)
		{
			return string.Format("{0}; {1}", e.Message, e.GetType().FullName);
		}

		public static string ToFullExceptionString(this Exception e)
		{
			// Collects the chain outermost first, so index 0 is e itself and the last entry is the
			// innermost exception.
			var exceptions = new List<Exception> { e };

			var ex = e;
			while (ex.InnerException != null)
			{
				ex = ex.InnerException;
				exceptions.Add(ex);
			}

			var sb = new StringBuilder("##Messages" + Environment.NewLine);
			for (var i = 0; i < exceptions.Count; i++)
			{
				var exception = exceptions[i];
				sb.AppendFormat("({0})\t{1}{2}", i + 1, exception.GetType().FullName, Environment.NewLine);
				sb.AppendFormat("\t\t{0}{1}", exception.Message, Environment.NewLine);
			}

			sb.AppendLine("##Stacktraces");
			// Stack traces are written innermost first, but each keeps the number its message got
			// above, so (1) always marks the outer exception.
			for (var i = exceptions.Count - 1; i >= 0; i--)
			{
				var exception = exceptions[i];
				sb.AppendFormat("({0})\tStart of exception stacktrace{1}", i + 1, Environment.NewLine);
				sb.AppendLine(exception.StackTrace);
			}

			return sb.ToString();
		}

		public static T FindException<T>(this Exception e) where T : Exception
		{
			// Checks e itself before its inner exceptions, and returns null if nothing in the
			// chain is a T.
			while ((e != null) && !(e is T))
			{
				e = e.InnerException;
			}
			return e as T;
		}

		public static SqlError FindSqlError(this Exception e, int errorNumber)
		{
			return FindSqlError(FindException<SqlException>(e), errorNumber);
		}

		public static SqlError FindSqlError(this SqlException e, int errorNumber)
		{
			if (e == null || e.Errors.Count == 0)
			{
				return null;
			}

			return e.Errors.Cast<SqlError>().FirstOrDefault(error => error.Number == errorNumber);
		}
	}
}
