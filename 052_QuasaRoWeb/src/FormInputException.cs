using System;

namespace QuasaRo.Web
{
    /// <summary>
    /// An error to show to the user on the form that was posted, rather than as a server error.
    /// </summary>
    public class FormInputException : Exception
    {
        public FormInputException(string message) : base(message)
        {
        }

        public FormInputException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
