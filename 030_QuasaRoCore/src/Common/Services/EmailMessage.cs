/*
 * Carries an outgoing email's sender, recipient, subject, HTML body and template object.
 */
using System;

namespace QuasaRo.Core.Common.Services
{
    public class EmailMessage
    {
        public EmailAddress From { get; set; }
        public EmailAddress To { get; set; }
        public String Subject { get; set; }
        public String HtmlBody { get; set; }
        public Object Template { get; set; }

        public override string ToString()
        {
            // Only the addresses and subject appear, since EmailAddress.ToString returns the bare
            // address; names, body and template are left out.
            return $"Email: From:{From} To:{To} Subject:{Subject}";
        }
    }

    public struct EmailAddress
    {
        public String Name;
        public String Address;

        /// <summary>
        /// Arguments come address first, then display name.
        /// </summary>
        public EmailAddress(string address, string name)
        {
            Address = address;
            Name = name;
        }
        public override string ToString()
        {
            return Address;
        }
    }
}
