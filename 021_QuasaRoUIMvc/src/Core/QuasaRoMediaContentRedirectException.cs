/*
 * Carries a redirect target by exception; Permanent defaults to true when the caller omits it.
 */
using System;

namespace QuasaRo.UI.Mvc.Core
{
    public class QuasaRoMediaContentRedirectException : Exception
    {
        public string Location { get; set; }

        public bool Permanent { get; set; }

        public QuasaRoMediaContentRedirectException(string location, bool permanent = true)
        {
            Location = location;
            Permanent = permanent;
        }
    }
}
