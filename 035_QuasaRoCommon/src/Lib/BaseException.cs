using System;
using System.Runtime.Serialization;
using System.Text;

namespace QuasaRo.Common.Lib
{
    /// <summary>
    /// Base of the library's exceptions; renders the whole inner-exception chain as text.
    /// </summary>
    [Serializable]
    public class BaseException : Exception
    {
        public BaseException(string message) : base(message)
        {
        }

        public BaseException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected BaseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// The header line followed by the text of this exception and its inner exceptions.
        /// </summary>
        protected string ToString(string header)
        {
            return header + Environment.NewLine + ExceptionToString(this);
        }

        /// <summary>
        /// Type, message and stack trace of the exception and of each inner exception, outermost
        /// first. A null exception gives an empty string.
        /// </summary>
        public static string ExceptionToString(Exception exception)
        {
            var sb = new StringBuilder();
            var level = 0;
            for (var e = exception; e != null; e = e.InnerException, level++)
            {
                if (level > 0)
                    sb.AppendLine("---- Inner exception " + level + " ----");
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
                if (e.StackTrace != null)
                    sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }
    }
}
