using System.Collections.Generic;

namespace QuasaRo.Core
{
    /// <summary>
    /// Exception that can be categorized using an error message. The exception can also have
    /// additional details that can be exposed through an external API.
    /// This is the standard way to throw exceptions that should be presented to
    /// the users, e.g. throw new QuasaRoErrorException(QuasaRoErrorMessage.VAULT_NOT_FOUND);
    /// </summary>
    public class QuasaRoErrorException : QuasaRoCoreException, IPropertyContainer
    {
        /// <summary>
        /// Optional extra text exposed to API callers through GetProperties.
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// The message is the enum name of the error, so callers can categorize it without parsing
        /// free text.
        /// </summary>
        public QuasaRoErrorException(QuasaRoErrorMessage quasaRoErrorMessage, string details) :
            base(quasaRoErrorMessage.ToString())
        {
            Details = details;
        }

        public QuasaRoErrorException(QuasaRoErrorMessage quasaRoErrorMessage) : this(quasaRoErrorMessage, null)
        {
        }

        /// <summary>
        /// Returns null rather than an empty dictionary when Details is null, empty or whitespace,
        /// so callers need to handle null.
        /// </summary>
        public IDictionary<string, string> GetProperties()
        {
            if (!string.IsNullOrWhiteSpace(Details))
            {
                return new Dictionary<string, string>
                {
                    { "details", Details }
                };
            }

            return null;
        }
    }
}
