/*
 * Holds the logout message and a URL for logging in again.
 */
using System;

namespace QuasaRo.UI.Mvc.Models
{
    public class LoggedOutModel
    {
        public Uri LoginAgainUrl { get; set; }

        public string LogoutMessage { get; set; }

    }
}
